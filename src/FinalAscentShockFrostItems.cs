using System.Collections.Generic;
using UnityEngine;

namespace TrueFinalAscent;

/// <summary>Flash Freeze: the host freezes surface items by id and shatters one only when a player hits it fast
/// for long enough (<see cref="FinalAscentShockFrostSurface" />), or carries it out (<see cref="Pickup" />).</summary>
internal static class FinalAscentShockFrostItems
{
    const string Tag = "[FinalAscent] Flash Freeze:";

    /// <summary>Only the finale ground is frozen: items this close to a player's current spot.</summary>
    const float ScanMeters = 250f;

    /// <summary>A frozen ground item is let go this far from every player, so the frozen id set
    /// cannot outgrow the finale. Shatter checks then meet no more than a few hundred frozen items.</summary>
    const float PruneMeters = 400f;

    const float ScanEvery = 5f;
    const float RetryEvery = 2f;

    /// <summary>Relative speed at which a struck item shatters: running, swinging or flung items.</summary>
    internal const float BreakerMps = 6f;

    /// <summary>Last impacts are logged above this speed, so a bump that does nothing leaves a trace.</summary>
    const float LogMps = 2f;

    /// <summary>Impact diagnostics logged per phase.</summary>
    const int ImpactLogs = 12;
    /// <summary>
    /// Any tag bit shared with this mask bars the item from shattering.
    /// </summary>
    const Item.ItemTags Quest = (Item.ItemTags)977;

    static bool _hooked;
    static FinalAscentShockFrostItemsDriver _driver;

    /// <summary>Sequence behind the current base; 0 while no phase runs.</summary>
    static int _round;

    /// <summary>True while this client froze the base itself.</summary>
    static bool _ownBase;

    /// <summary>Above this many cached answers the blocker kind cache is cleared for the scene.</summary>
    const int KindMost = 16384;

    /// <summary>Scene the kind cache holds answers for.</summary>
    static int _kindScene;

    /// <summary>Instance the one-per-scene warm-up is up to, -1 once done.</summary>
    static int _warmAt;

    /// <summary>Per-frame time share of the warm-up, in milliseconds.</summary>
    const double WarmBudgetMs = 1.0;

    /// <summary>Seconds a round-new item must be seen on the ground before it may freeze.</summary>
    const float LateFreeze = 4f;

    /// <summary>
    /// Outside a room this client acts as host, so offline play freezes and shatters locally.
    /// </summary>
    static bool IsHost => !Photon.Pun.PhotonNetwork.InRoom || Photon.Pun.PhotonNetwork.IsMasterClient;

    internal static void Hook()
    {
        // Guards against subscribing the event handlers twice.
        if (_hooked)
        {
            return;
        }

        _hooked = true;
        FinalAscentShockFrost.PhaseChanged += OnPhase;
        FinalAscentShockFrost.ItemsChanged += OnItemsChanged;
        FinalAscentShockFrost.ZoneAdded += OnZoneAdded;
        FinalAscentShockFrost.HostChanged += OnHostChanged;
    }

    static void OnPhase(FrostPhase from, FrostPhase to)
    {
        if (to == FrostPhase.Off)
        {
            Reset(from);
            if (_driver != null)
            {
                _driver.enabled = false;
            }

            return;
        }

        // Thaw clears the round's stock but still wakes the driver, since the phase has not ended.
        if (to == FrostPhase.Thaw)
        {
            // the climb is over: a later round captures fresh stock.
            Reset(from);
        }

        Wake();
    }

    /// <summary>Starts (or re-enables) the small driver that carries the scan.</summary>
    static void Wake()
    {
        // One driver, kept across scene loads and reused by later phases.
        if (_driver == null)
        {
            GameObject go = new("FA_ShockFrostItems");
            Object.DontDestroyOnLoad(go);
            _driver = go.AddComponent<FinalAscentShockFrostItemsDriver>();
        }

        _driver.enabled = true;
    }

    static void Reset(FrostPhase from)
    {
        if (_round != 0)
        {
            Plugin.Log.LogInfo($"{Tag} items of round {_round}: {_frozeCount} frozen, {_shatterCount} shattered, " +
                               $"{_thawCount} thawed (at {from}).");
        }

        // Disarmed while Slick still lists the armed parts, before the id sets are cleared. The
        // counts are logged above before being zeroed.
        UnslickAll();
        FinalAscentShockFrostGlints.Clear();
        Base.Clear();
        Spawned.Clear();
        Broken.Clear();
        LateSeen.Clear();
        Resolved.Clear();
        Missing.Clear();
        _warmAt = 0;
        _round = 0;
        _ownBase = false;
        _scanSoon = false;
        _impactLogged = _thawCount = _shatterCount = _frozeCount = _spawnedSince = 0;
        _orderLogged = false;
    }

    internal static void Tick()
    {
        if (!FinalAscentShockFrost.On)
        {
            // Wake re-enables the driver on the next phase change.
            _driver.enabled = false;
            return;
        }

        if (!FinalAscentShockFrost.Holds)
        {
            if (FinalAscentShockFrost.Phase == FrostPhase.Intro)
            {
                // meanwhile spend the idle frames warming the blocker checks up
                Prewarm();
            }

            return;
        }

        // Seq differing from _round means a new round began; _round 0 means none captured yet.
        if (_round != FinalAscentShockFrost.Seq)
        {
            Capture();
        }

        float now = Time.time;
        if (IsHost)
        {
            if (_scanSoon || now >= _nextScan)
            {
                Scan();
            }
        }

        if (now >= _nextRetry)
        {
            _nextRetry = now + RetryEvery;
            Retry();
        }

        // Glints are ticked on guests too, not only on the host.
        FinalAscentShockFrostGlints.Tick(); // drawn by the guests too
    }

    // Warm the per-type blocker check up on idle frames, so the first capture is cheap.

    /// <summary>Answers for <see cref="Candidate" />'s structural checks, keyed by instance id and
    /// recaptured with each scene.</summary>
    static readonly Dictionary<int, bool> Kind = new();

    static void Prewarm()
    {
        if (_warmAt < 0)
        {
            return;
        }

        if (_warmAt == 0)
        {
            FreshKinds();
            FinalAscentShockFrostGlints.Prepare();
        }

        long deadline = System.Diagnostics.Stopwatch.GetTimestamp()
                        + (long)(System.Diagnostics.Stopwatch.Frequency * WarmBudgetMs / 1000.0);
        List<Item> all = Item.ALL_ITEMS;
        while (_warmAt < all.Count)
        {
            Item item = all[_warmAt++];
            if (item != null)
            {
                Eligible(item);
            }

            // The clock is read only every 32 items, so one frame may run up to 31 checks past the
            // 1 ms budget.
            if ((_warmAt & 31) == 0 && System.Diagnostics.Stopwatch.GetTimestamp() >= deadline)
            {
                return;
            }
        }

        // -1 marks the warm-up done. Capture sets it too, and only Reset rearms it to 0.
        _warmAt = -1;
    }

    /// <summary>The blocker check is cached by instance id, and a reused instance id must not
    /// keep the old answer.</summary>
    static void FreshKinds()
    {
        int scene = (int)UnityEngine.SceneManagement.SceneManager.GetActiveScene().handle;
        // The cache is dropped on a new scene handle, or once it holds more than 16384 answers.
        if (scene != _kindScene || Kind.Count > KindMost)
        {
            _kindScene = scene;
            Kind.Clear();
        }
    }

    /// <summary>New round: forget the old stock and record this scene's room items.</summary>
    static void Capture()
    {
        _round = FinalAscentShockFrost.Seq;
        _ownBase = IsHost;
        // Capture answers the blocker check itself, so the warm-up stops here.
        _warmAt = -1; // the blocker check is answered below, no background work
        FreshKinds();
        Base.Clear();
        int ceiling = 0;
        int floor = int.MaxValue;
        foreach (Item i in Item.ALL_ITEMS)
        {
            Photon.Pun.PhotonView v = i != null ? i.photonView : null;
            // Only live room views with positive ids join the base stock.
            if (v == null || !v.IsRoomView || v.ViewID <= 0)
            {
                continue;
            }

            Base.Add(v.ViewID);
            if (v.ViewID > ceiling)
            {
                ceiling = v.ViewID;
            }

            if (v.ViewID < floor)
            {
                floor = v.ViewID;
            }
        }

        if (_ownBase)
        {
            // The highest captured id becomes the room bound that guests check ids against.
            FinalAscentShockFrostRoom.HostBaseMax(ceiling);
        }

        Plugin.Log.LogInfo($"{Tag} item base stock of round {_round}: {Base.Count} room items" +
                           (Base.Count > 0 ? $", view IDs {floor}..{ceiling}" : "") + (_ownBase
                               ? " (host)." : $" (guest, room bound {FinalAscentShockFrostRoom.BaseMax})."));
        // Rebinds the frozen ids to items for the new round. Only the host scans right away.
        OnItemsChanged();
        _scanSoon = _ownBase;
        _nextRetry = Time.time + RetryEvery;
    }

    /// <summary>
    /// &amp;&amp; binds tighter than ||: an id the world spawned this round always counts. A
    /// captured id counts for the client that froze the base itself, but on a guest only up to the
    /// room's bound.
    /// </summary>
    static bool InBase(int id) => Spawned.Contains(id) || Base.Contains(id) && (_ownBase || id <= FinalAscentShockFrostRoom.BaseMax); // the host's frozen new spawns are part of the base too.

    /// <summary>Host only: ids of room items the world spawned during the round join the base,
    /// frozen like the level's own stock.</summary>
    internal static void WorldSpawned(System.Collections.Generic.List<Photon.Pun.PhotonView> made)
    {
        if (!IsHost)
        {
            return;
        }

        int top = 0;
        foreach (Photon.Pun.PhotonView v in made)
        {
            if (v != null && v.IsRoomView && v.ViewID > 0 && Spawned.Add(v.ViewID))
            {
                if (v.ViewID > top)
                {
                    top = v.ViewID;
                }

                _spawnedSince++;
            }
        }

        if (top > 0)
        {
            FinalAscentShockFrostRoom.HostBaseMax(top);
            // Schedules an early scan only while the phase holds.
            _scanSoon = FinalAscentShockFrost.Holds;
        }
    }

    /// <summary>Host: freeze in-phase items near any player, thaw those inside a zone, and drop
    /// ids whose item is gone.</summary>
    static void Scan()
    {
        _scanSoon = false;
        _nextScan = Time.time + ScanEvery;
        if (_spawnedSince > 0)
        {
            Plugin.Log.LogInfo($"{Tag} {_spawnedSince} room items spawned by the world during the round join the base stock " +
                               $"(bound {FinalAscentShockFrostRoom.BaseMax}).");
            _spawnedSince = 0;
        }

        GatherPlayers();
        // With no living player the scan is skipped, but the next one was already pushed 5 s out.
        if (Players.Count == 0)
        {
            return;
        }

        // While batched, a change signal only marks the batch dirty. Resolved is therefore not
        // rebuilt while Tidy and Gather enumerate it; End rebuilds it once.
        Begin();
        try
        {
            Tidy();
            Gather();
        }
        finally
        {
            End();
        }
    }

    static HashSet<int> Frozen => FinalAscentShockFrostRoom.FrozenSet;

    /// <summary>Drops frozen ids whose item is gone, thaws those inside a zone, and sheds ids far
    /// from every player once the frozen set is large.</summary>
    static void Tidy()
    {
        Scratch.Clear();
        Thaw.Clear();
        // Ids are collected into Scratch and Thaw first and acted on after the loops, because
        // pruning and thawing change the sets being enumerated.
        foreach (int id in Missing)
        {
            if (Photon.Pun.PhotonView.Find(id) == null)
            {
                Scratch.Add(id);
            }
        }

        foreach (KeyValuePair<int, Item> pair in Resolved)
        {
            if (pair.Value == null)
            {
                Scratch.Add(pair.Key);
            }
            else if (FinalAscentShockFrost.InThaw(pair.Value.Center()))
            {
                Thaw.Add(pair.Key);
            }
        }

        foreach (int id in Scratch)
        {
            FinalAscentShockFrostRoom.HostPrune(id);
        }

        foreach (int id in Thaw)
        {
            ThawItem(id);
        }

        // Below 400 frozen ids nothing is shed by distance. Items between ScanMeters (250 m) and
        // PruneMeters (400 m) stay frozen without being refrozen.
        if (Frozen.Count < 400)
        {
            return;
        }

        // Big finale: shed the loaded ids nobody stands near.
        Scratch.Clear();
        foreach (KeyValuePair<int, Item> pair in Resolved)
        {
            if (pair.Value != null && NearestMeters(pair.Value.transform.position) > PruneMeters)
            {
                Scratch.Add(pair.Key);
            }
        }

        foreach (int id in Scratch)
        {
            FinalAscentShockFrostRoom.HostPrune(id);
        }
    }

    /// <summary>Finds and freezes the in-phase items near a player, nearest first.</summary>
    static void Gather()
    {
        Picks.Clear();
        Thaw.Clear();
        LateKeep.Clear();
        int denied = 0;
        int deny = 0;
        foreach (Item item in Item.ALL_ITEMS) // live items, never the registered-prefab list
        {
            if (!Candidate(item))
            {
                continue;
            }

            int id = item.photonView.ViewID;
            // An id frozen once, or thawed once, is never frozen again this round.
            if (Frozen.Contains(id) || FinalAscentShockFrostRoom.WasThawed(id))
            {
                continue;
            }

            // Ids outside the base freeze only through the deep-phase grace. LateReady runs before
            // the range check, so far items are timed as well.
            if (!InBase(id) && !LateReady(id))
            {
                denied++;
                deny = id;
                continue;
            }

            float meters = NearestMeters(item.transform.position);
            if (meters > ScanMeters)
            {
                continue;
            }

            if (FinalAscentShockFrost.InThaw(item.Center()))
            {
                Thaw.Add(id);
                continue;
            }

            Picks.Add(new KeyValuePair<float, int>(meters, id));
        }

        ForgetLate();
        // Logged once per round.
        if (denied > 0 && !_orderLogged)
        {
            _orderLogged = true;
            int bound = FinalAscentShockFrostRoom.BaseMax;
            // A denied id above the bound is a new one; one below it is an id that was used
            // before.
            Plugin.Log.LogInfo($"{Tag} {denied} new room items on the ground stay unfrozen (e.g. view {deny}, bound {bound}: " +
                               (deny > bound ? "above it, view IDs run on)." : "below it, view IDs were reused)."));
        }

        foreach (int id in Thaw)
        {
            ThawItem(id);
        }

        // At 400 frozen ids no new batch is sent, so the frozen set stays near that size.
        if (Picks.Count == 0 || Frozen.Count >= 400)
        {
            return;
        }

        // Freeze the nearest ones first.
        Picks.Sort(Nearer);
        Order.Clear();
        for (int i = 0; i < Picks.Count; i++)
        {
            Order.Add(Picks[i].Value);
        }

        int before = Frozen.Count;
        FinalAscentShockFrostRoom.HostFreeze(Order);
        // Counts only the net growth of the frozen set, not the ids offered.
        _frozeCount += Frozen.Count - before;
    }

    /// <summary>In the deep phase a round-new room item may freeze once the host has seen it on the
    /// ground for <see cref="LateFreeze" /> seconds.</summary>
    static bool LateReady(int id)
    {
        if (!FinalAscentShockFrost.Deep)
        {
            return false;
        }

        LateKeep.Add(id);
        float now = Time.time;
        if (!LateSeen.TryGetValue(id, out float seen))
        {
            LateSeen[id] = now;
            // Pulls the next scan in to just past the wait. An item first seen at 10 s is checked
            // again by 14.1 s, not at the next 5 s tick.
            _nextScan = Mathf.Min(_nextScan, now + LateFreeze + 0.1f);
            return false;
        }

        // Only the deep phase grants the grace.
        return now - seen >= LateFreeze;
    }

    /// <summary>Forgets late items that left the maybe-set: gone, frozen, thawed, or out of range.</summary>
    static void ForgetLate()
    {
        // LateReady adds every kept id to LateSeen too, so equal counts mean both sets hold the
        // same ids and nothing is stale.
        if (LateSeen.Count == LateKeep.Count)
        {
            return;
        }

        Scratch.Clear();
        foreach (int id in LateSeen.Keys)
        {
            if (!LateKeep.Contains(id))
            {
                Scratch.Add(id);
            }
        }

        foreach (int id in Scratch)
        {
            LateSeen.Remove(id);
        }
    }

    static bool Candidate(Item item)
    {
        if (item == null || item.itemState != ItemState.Ground || item.rig == null ||
            !item.gameObject.activeInHierarchy)
        {
            return false;
        }

        // ALL_ITEMS also holds registered prefabs, which have no positive room view id and fall
        // out here.
        Photon.Pun.PhotonView view = item.photonView; // live only: registered prefabs sit in ALL_ITEMS, un-instantiated
        return view != null && view.IsRoomView && view.ViewID > 0 && Eligible(item);
    }

    /// <summary>What may be frozen or shattered at all: not a backpack, a mob item or a sticky item.
    /// Quest items freeze like the rest (<see cref="FinalAscentShockFrostSurface" /> miniature pass);
    /// only shattering is barred for them.</summary>
    static bool Eligible(Item item)
    {
        // The answer depends only on the item's type and components, so it is cached per instance
        // id.
        int key = item.GetInstanceID();
        if (!Kind.TryGetValue(key, out bool ok))
        {
            ok = item is not (Backpack or MobItem) &&
                 item.GetComponent<StickyItemComponent>() == null;
            Kind[key] = ok;
        }

        return ok;
    }

    /// <summary>Whether a hit or carry-out may shatter this item.</summary>
    internal static bool Breakable(Item item) =>
        item != null && (item.itemTags & Quest) == 0 && item is not Backpack;

    static void GatherPlayers()
    {
        Players.Clear();
        foreach (Character c in PlayerHandler.GetAllPlayerCharacters())
        {
            if (c != null && c.data != null && !c.data.dead)
            {
                Players.Add(c.Center);
            }
        }

        Character me = Character.localCharacter;
        // Falls back to the local character when the player list yields no living one.
        if (Players.Count == 0 && me != null && me.data != null && !me.data.dead)
        {
            Players.Add(me.Center);
        }
    }

    /// <summary>Meters to the nearest scanned player, or max float without one.</summary>
    static float NearestMeters(Vector3 at)
    {
        float best = float.MaxValue;
        for (int p = 0; p < Players.Count; p++)
        {
            best = Mathf.Min(best, (Players[p] - at).sqrMagnitude);
        }

        // One square root on the nearest squared distance, then game units to meters. With no
        // players it stays float.MaxValue, beyond every range.
        return best == float.MaxValue ? best : Mathf.Sqrt(best) * CharacterStats.unitsToMeters;
    }

    // Each signal fires once per frozen item, and on a failed thaw at that; a batch
    // recomputes once at its end.

    static bool _batch;
    static bool _batchDirty;

    static void Begin()
    {
        _batch = true;
        _batchDirty = false;
    }

    static void End()
    {
        _batch = false;
        if (_batchDirty)
        {
            OnItemsChanged();
        }
    }

    static void ThawItem(int id)
    {
        Unslick(id);
        FinalAscentShockFrostRoom.HostThawItem(id);
        _thawCount++;
    }

    /// <summary>Rebinds the frozen items: guests resolve the received base, the host the slick roster.</summary>
    static void OnItemsChanged()
    {
        if (_batch)
        {
            _batchDirty = true;
            return;
        }

        Resolved.Clear();
        Missing.Clear();
        if (!FinalAscentShockFrost.On)
        {
            return;
        }

        foreach (int id in Frozen)
        {
            Item item = Find(id);
            if (item != null)
            {
                Resolved[id] = item;
            }
            else
            {
                Missing.Add(id);
            }
        }

        SyncSlick();
    }

    /// <summary>Re-resolves ids that had no item when the base arrived, every couple of seconds.</summary>
    static void Retry()
    {
        if (Missing.Count == 0)
        {
            return;
        }

        bool found = false;
        // Walks backwards so RemoveAt does not skip the next entry.
        for (int i = Missing.Count - 1; i >= 0; i--)
        {
            Item item = Find(Missing[i]);
            if (item != null)
            {
                Resolved[Missing[i]] = item;
                Missing.RemoveAt(i);
                found = true;
            }
        }

        if (found)
        {
            SyncSlick();
        }
    }

    static Item Find(int id)
    {
        Photon.Pun.PhotonView view = Photon.Pun.PhotonView.Find(id);
        return view != null ? view.GetComponent<Item>() : null;
    }

    // --- slick: frozen items are slippery, and a hard hit comes for the shatter ---

    /// <summary>The host's frozen items currently armed with the slip-and-shatter part.</summary>
    static readonly Dictionary<int, FinalAscentFrozenItem> Slick = new();

    /// <summary>Host: arms every frozen item here once, disarms ids no longer frozen,
    /// and disarms everything when the host changes or the phase ends.</summary>
    static void SyncSlick()
    {
        // A guest, or a phase that no longer holds, keeps no armed items.
        if (!IsHost || !FinalAscentShockFrost.Holds)
        {
            UnslickAll();
            return;
        }

        Scratch.Clear();
        foreach (KeyValuePair<int, FinalAscentFrozenItem> pair in Slick)
        {
            if (!Resolved.ContainsKey(pair.Key))
            {
                Scratch.Add(pair.Key);
            }
        }

        foreach (int id in Scratch)
        {
            Unslick(id);
        }

        foreach (KeyValuePair<int, Item> pair in Resolved)
        {
            Item item = pair.Value;
            // Only breakable items whose view this client owns are armed, each once, tracked in
            // Slick.
            if (item == null || Slick.ContainsKey(pair.Key) || !Breakable(item) || !item.photonView.IsMine)
            {
                continue;
            }

            FinalAscentFrozenItem part = item.gameObject.AddComponent<FinalAscentFrozenItem>();
            part.Arm(item, pair.Key);
            Slick[pair.Key] = part;
        }
    }

    static void Unslick(int id)
    {
        // The part may already be destroyed; the id is dropped from Slick either way.
        if (Slick.TryGetValue(id, out FinalAscentFrozenItem part))
        {
            Slick.Remove(id);
            if (part != null)
            {
                part.Disarm();
            }
        }
    }

    static void UnslickAll()
    {
        foreach (KeyValuePair<int, FinalAscentFrozenItem> pair in Slick)
        {
            if (pair.Value != null)
            {
                pair.Value.Disarm();
            }
        }

        Slick.Clear();
    }

    /// <summary>A new thaw zone must free the frozen item sitting inside it, right away
    /// (the periodic scan waits up to five seconds).</summary>
    static void OnZoneAdded(Vector4 zone)
    {
        if (!IsHost || !FinalAscentShockFrost.Holds)
        {
            return;
        }

        Vector3 center = new(zone.x, zone.y, zone.z);
        // The zone's w is its radius; comparing squared distances avoids a square root per item.
        float sq = zone.w * zone.w;
        Thaw.Clear();
        foreach (KeyValuePair<int, Item> pair in Resolved)
        {
            if (pair.Value != null && (pair.Value.Center() - center).sqrMagnitude <= sq)
            {
                Thaw.Add(pair.Key);
            }
        }

        if (Thaw.Count == 0)
        {
            return;
        }

        Begin();
        try
        {
            foreach (int id in Thaw)
            {
                ThawItem(id);
            }
        }
        finally
        {
            End();
        }
    }

    /// <summary>Host handover mid-phase: the new host arms the frozen items and scans at once,
    /// the old one lets them go.</summary>
    static void OnHostChanged(bool host)
    {
        if (host)
        {
            SyncSlick();
            _scanSoon = FinalAscentShockFrost.Holds;
            Plugin.Log.LogInfo($"{Tag} host change: {Slick.Count} frozen items armed here, base stock " +
                               (_round != 0
                                   ? $"{Base.Count} seen, bound {FinalAscentShockFrostRoom.BaseMax}."
                                   : "not captured yet."));
        }
        else
        {
            UnslickAll();
        }
    }

    /// <summary>True when a carry or hit would shatter this item now: frozen, breakable and
    /// outside every thaw zone.</summary>
    internal static bool WillShatter(Item item)
    {
        if (!FinalAscentShockFrost.Holds || item == null)
        {
            return false;
        }

        Photon.Pun.PhotonView view = item.photonView;
        return view != null && FinalAscentShockFrost.IsFrozen(view.ViewID) && Breakable(item) &&
               !FinalAscentShockFrost.InThaw(item.Center());
    }

    // --- pickup gating: a frozen item shatters when picked up, and a climbing carrier cannot
    //     take an unpocketable frozen item. ---

    internal static bool Pickup(Item item, Photon.Pun.PhotonView characterView)
    {
        // Guests always let the pickup through; the master decides.
        if (!IsHost)
        {
            return true;
        }

        Photon.Pun.PhotonView view = item.photonView;
        if (view == null)
        {
            return true;
        }

        if (FinalAscentShockFrostCreatures.Refuse(item, characterView))
        {
            return false;
        }

        int id = view.ViewID;
        // Also stops a second pickup request after a hit or touch already destroyed the item.
        if (Broken.Contains(id)) // a duplicate request or one a touch already killed
        {
            return false;
        }

        // Unlike the shatter test below, this also counts ids that were once thawed. A thawed item
        // therefore stays barred from a climbing carry even though it no longer shatters.
        bool frozen = FinalAscentShockFrost.Holds && Breakable(item) &&
                      (FinalAscentShockFrost.IsFrozen(id) || FinalAscentShockFrostRoom.WasThawed(id));
        // Shatter returns false when the item sits in a thaw clear; it is thawed instead and the
        // request goes on to the climbing check.
        if (FinalAscentShockFrost.Holds && FinalAscentShockFrost.IsFrozen(id) && Breakable(item) &&
            Shatter(item, characterView, true, "pickup"))
        {
            return false;
        }

        if (frozen && characterView != null)
        {
            Character carrier = characterView.GetComponent<Character>();
            if (carrier != null && carrier.data != null && carrier.data.isClimbing &&
                !item.UIData.canPocket && item.isSecretlyOtherItemPrefab == null &&
                item.itemState != ItemState.InBackpack && carrier.player != null && carrier.player.photonView != null)
            {
                // The denial goes only to the carrier's owner.
                view.RPC("DenyPickupRPC",
                    carrier.player.photonView.Owner);
                return false;
            }
        }

        return true;
    }

    /// <summary>Host side of <see cref="FinalAscentFrozenItem" />: a contact breaks the item past the
    /// speed cutoff. A touch shatters with the toucher's own kill credit; a soft wall ping does not.</summary>
    internal static void Hit(FinalAscentFrozenItem part, Item item, Collision hit)
    {
        if (!FinalAscentShockFrost.Holds || item == null || !IsHost || Broken.Contains(part.Id))
        {
            return;
        }

        // A character contact is judged by touch rules. Anything else, including a flung item or a
        // wall, is judged by speed.
        Character struck = hit.collider != null ? hit.collider.GetComponentInParent<Character>() : null;
        if (struck != null)
        {
            if (struck.data == null || struck.data.dead)
            {
                return;
            }

            if (FinalAscentShockFrost.Tier.TouchBreaks)
            {
                // Bots and zombies shatter the item without a credited view or deed.
                bool human = !struck.isBot && !struck.isZombie;
                Shatter(item, human ? struck.refs.view : null, human, "touch");
                return;
            }

            // otherwise a touch only makes the item slick
            part.Kicked();
            return;
        }

        // Impacts from 2 up to 6 m/s are logged without effect; 6 m/s and above shatters.
        float speed = hit.relativeVelocity.magnitude * CharacterStats.unitsToMeters;
        if (speed >= LogMps && _impactLogged < ImpactLogs)
        {
            _impactLogged++;
            Plugin.Log.LogInfo($"{Tag} impact {speed:0.0} m/s on '{item.name}' against '{(hit.collider != null ? hit.collider.name : "-")}'" +
                               (speed >= BreakerMps ? " - shatters." : "."));
        }

        if (speed >= BreakerMps)
        {
            Shatter(item, null, false, "impact");
        }
    }

    /// <summary>Host: breaks a frozen item unless a thaw clear interposes; the optional via view
    /// carries the deed's credit. Returns true when it shattered it.</summary>
    static bool Shatter(Item item, Photon.Pun.PhotonView via, bool deed, string why)
    {
        int id = item.photonView.ViewID;

        // the clear may already be running or landed while this contact was in flight
        Vector3 hitAt = item.gameObject.activeInHierarchy ? item.Center() : item.transform.position;
        if (FinalAscentShockFrost.InThaw(hitAt) || FinalAscentShockFrostThaw.LitAt(hitAt))
        {
            ThawItem(id);
            return false;
        }

        // Marked broken before the credit send and the network destroy, so a second contact or
        // pickup arriving in the meantime is refused.
        Broken.Add(id);
        // Credit falls back in steps. First the toucher's view, then the local character without
        // the deed, then a plain local shatter event.
        if (via == null ||
            !FinalAscentShockFrostSync.Send(via, hitAt, item.itemID, deed))
        {
            // no addressable toucher (a bot, or view gone): the credit falls back to plain kills
            if (!FinalAscentShockFrostSync.Send(Character.localCharacter != null
                    ? Character.localCharacter.refs.view
                    : null, hitAt, item.itemID, false))
            {
                FinalAscentShockFrost.RaiseShatter(hitAt, item.itemID);
            }
        }

        Unslick(id);
        FinalAscentShockFrostRoom.HostPrune(id);
        Photon.Pun.PhotonNetwork.Destroy(item.gameObject);
        _shatterCount++;
        Plugin.Log.LogInfo($"{Tag} '{item.name}' (view {id}) shattered ({why}).");
        return true;
    }

    static readonly HashSet<int> Base = new();
    static readonly HashSet<int> Spawned = new();

    /// <summary>Items shattered by a hit this round, so a later pickup or a neighbouring clear
    /// cannot break them a second time.</summary>
    static readonly HashSet<int> Broken = new();

    internal static readonly Dictionary<int, Item> Resolved = new();
    static readonly List<int> Missing = new();

    static readonly Dictionary<int, float> LateSeen = new();
    static readonly HashSet<int> LateKeep = new();
    static readonly List<Vector3> Players = new();
    static readonly List<KeyValuePair<float, int>> Picks = new();
    static readonly List<int> Order = new();
    static readonly List<int> Scratch = new();
    static readonly List<int> Thaw = new();
    static readonly System.Comparison<KeyValuePair<float, int>> Nearer = (a, b) => a.Key.CompareTo(b.Key);

    /// <summary>Counts of the round, logged when it ends.</summary>
    static int _frozeCount;

    static int _shatterCount;

    static int _thawCount;

    /// <summary>Per-phase diagnostics allowance (ImpactLogs).</summary>
    static int _impactLogged;

    /// <summary>Items the world spawned mid-round, logged at the next scan.</summary>
    static int _spawnedSince;

    static bool _orderLogged;

    static bool _scanSoon;
    static float _nextScan;
    static float _nextRetry;

    /// <summary>The slip-and-shatter slick used while an item is frozen: low friction, no bounce.</summary>
    static PhysicsMaterial _slickMat;

    internal static PhysicsMaterial SlickMaterial()
    {
        if (_slickMat == null)
        {
            // Minimum friction combine lets 0.02 win against any rougher surface. Average bounce
            // halves the other side's bounciness: 0.6 becomes 0.3.
            _slickMat = new PhysicsMaterial("FA_FrostSlick")
            {
                dynamicFriction = 0.02f,
                staticFriction = 0.02f,
                bounciness = 0f,
                frictionCombine = PhysicsMaterialCombine.Minimum,
                bounceCombine = PhysicsMaterialCombine.Average
            };
        }

        return _slickMat;
    }

    /// <summary>Interact gate for frozen items: a creature's refusal wins, then while a carry would
    /// shatter the item carrying is swapped for requesting it (the master fans the pickup back), so
    /// the carrier keeps its hands and the item shows up on the back as usual; a brief re-tap gives
    /// up. False means the interaction was swallowed.</summary>
    internal static bool Interact(Item item, Character interactor)
    {
        if (interactor != null && interactor.IsLocal && FinalAscentShockFrostCreatures.Grab(item, interactor))
        {
            return false;
        }

        // A creature grab wins first; otherwise only a local interactor with an item that would
        // shatter is diverted.
        if (interactor == null || !interactor.IsLocal || !WillShatter(item))
        {
            return true;
        }

        // A tap within 0.25 s of equipping a slot is swallowed without a request.
        if (interactor.refs.items.lastEquippedSlotTime + 0.25f > Time.time)
        {
            return false;
        }

        GlobalEvents.TriggerItemRequested(item, interactor);
        // The item is hidden locally until the master answers the pickup request.
        item.gameObject.SetActive(false);
        item.photonView.RPC("RequestPickup", Photon.Pun.RpcTarget.MasterClient, ((Component)interactor).GetComponent<Photon.Pun.PhotonView>());
        return false;
    }

    static string _promptBase;
    static string _promptOut;

    internal static void Prompt(Item item, ref string text)
    {
        bool frozen = WillShatter(item) || FinalAscentShockFrostCreatures.Shatters(item);
        if (!frozen)
        {
            return;
        }

        // The suffixed prompt is rebuilt only when a different string instance arrives. An
        // unchanged prompt reuses the cached text and allocates nothing per frame.
        if (ReferenceEquals(text, _promptBase) && _promptOut != null)
        {
            text = _promptOut;
            return;
        }

        _promptBase = text;
        _promptOut = text + " (" + FinalAscentText.Get("prompt.frozen") + ")";
        text = _promptOut;
    }
}

/// <summary>Drives <see cref="FinalAscentShockFrostItems" />'s scan cycle.</summary>
internal sealed class FinalAscentShockFrostItemsDriver : MonoBehaviour
{
    void Update()
    {
        long at = FinalAscentShockFrostProbe.Now;
        FinalAscentShockFrostItems.Tick();
        FinalAscentShockFrostProbe.Add(4, at);
    }
}

/// <summary>Host-side part put on a frozen host-owned item for the round's climb.
/// A collision contact faster than <see cref="FinalAscentShockFrostItems.BreakerMps" /> shatters it;
/// a light touch makes it slippery.</summary>
internal sealed class FinalAscentFrozenItem : MonoBehaviour
{
    Item _item;
    Collider[] _cols;
    PhysicsMaterial[] _was;
    bool _slick;

    internal int Id { get; private set; }

    /// <summary>Binds the part to one frozen item.</summary>
    internal void Arm(Item item, int id)
    {
        _item = item;
        Id = id;
    }

    /// <summary>A light touch arms the part's slip: low-friction materials replace the
    /// item's solid colliders' while it stays frozen.</summary>
    internal void Kicked()
    {
        if (_slick || _item == null || _item.colliders == null)
        {
            return;
        }

        _slick = true;
        _cols = _item.colliders;
        // _was stays index-aligned with _cols; null and trigger colliders keep a null slot and are
        // never replaced.
        _was = new PhysicsMaterial[_cols.Length];
        PhysicsMaterial slick = FinalAscentShockFrostItems.SlickMaterial();
        for (int i = 0; i < _cols.Length; i++)
        {
            if (_cols[i] != null && !_cols[i].isTrigger)
            {
                _was[i] = _cols[i].sharedMaterial;
                _cols[i].sharedMaterial = slick;
            }
        }
    }

    /// <summary>Ends the slip by restoring any materials still ours, then removes the part.</summary>
    internal void Disarm()
    {
        if (_slick && _cols != null)
        {
            PhysicsMaterial slick = FinalAscentShockFrostItems.SlickMaterial();
            for (int i = 0; i < _cols.Length; i++)
            {
                // Restores only colliders still holding the slick material, so a material set
                // elsewhere since is left alone.
                if (_cols[i] != null && _cols[i].sharedMaterial == slick)
                {
                    _cols[i].sharedMaterial = _was[i];
                }
            }
        }

        _slick = false;
        // Removes only this component, not the item.
        Destroy(this);
    }

    void OnCollisionEnter(Collision hit)
    {
        FinalAscentShockFrostItems.Hit(this, _item, hit);
    }
}
