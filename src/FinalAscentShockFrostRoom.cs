/*
 * Holds the host's Flash Freeze state in local collections and mirrors it through three Photon
 * room custom properties. The state is frozen and thawed PhotonView ids, thaw zones as spheres,
 * and a tide value. The host changes state through the Host* methods, which set a dirty flag per
 * key; Frame then calls Flush on the host, which writes only the dirty keys and at most once per
 * FlushEvery seconds. On other clients, Frame calls Read, which parses a key only when the room
 * holds a different object for it. Every packet carries the sequence number from Begin, a packet
 * from another sequence reads as empty, and a sequence of zero blocks all writes and queries. When
 * the zone pool is full, Merge folds two zones into one enclosing sphere, and clients detect such
 * folds by containment so the zone keeps its oldest age and raises no event.
 */
using System.Collections.Generic;
using ExitGames.Client.Photon;
using Photon.Pun;
using UnityEngine;

namespace TrueFinalAscent
{
    // Flash Freeze state kept in the room's custom properties, so a player who joins late, or
    // whose host changes, picks up what is already frozen. Three keys: the frozen and thawed
    // PhotonView ids, the thaw zones, and the tide. The host writes; everyone else reads.
    internal static class FinalAscentShockFrostRoom
    {
        /// <summary>
        /// Clear removes exactly these three keys, and Read looks up each of them.
        /// </summary>
        internal const string Items = "APOSFI";
        internal const string Zones = "APOSFZ";
        internal const string Tide = "APOSFT";
        /// <summary>
        /// HostAddZone merges one pair before adding once this count is reached, so after the first
        /// overflow the list holds exactly MaxZones.
        /// </summary>
        internal const int MaxZones = 128;
        internal const int MaxItems = 400;
        /// <summary>
        /// Only the packet is trimmed past this count; the local Thawed set keeps every id.
        /// </summary>
        const int MaxThawedListed = 600;
        const float FlushEvery = 1f;
        const float FarMeters = 300f;
        const float ListMeters = 400f;
        const string Tag = "[FinalAscent] Flash Freeze:";
        /// <summary>
        /// Zero means no active sequence. Writable, WasThawed, TryTide and Frame all test it, and
        /// Clear resets it.
        /// </summary>
        static int _seq;
        static bool _host;
        /// <summary>
        /// Highest view id the host has recorded; it travels in slot 1 of the items packet.
        /// </summary>
        static int _baseMax;
        static float _tide;
        static bool _hasTide;
        /// <summary>
        /// One flag per room key, so Flush sends only the keys that changed.
        /// </summary>
        static bool _itemsDirty;
        static bool _zonesDirty;
        static bool _tideDirty;
        static int _merges;           // zones folded together since the pool last had room
        static bool _fullLogged;      // first merge per run, for the log
        static bool _itemsFullLogged; // the item list topped out, once per run
        /// <summary>
        /// Starts far in the past so the first Flush is not held back by the FlushEvery throttle;
        /// Clear restores the same -100.
        /// </summary>
        static float _flushedAt = -100f;
        /// <summary>
        /// On the host, Frozen and Thawed never share an id: HostFreeze skips thawed ids and
        /// HostThawItem removes an id from Frozen when it thaws it. On a client, both sets hold
        /// whatever the last item packet held.
        /// </summary>
        static readonly HashSet<int> Frozen = new HashSet<int>();
        static readonly HashSet<int> Thawed = new HashSet<int>();
        /// <summary>
        /// ZoneList, ZoneTrail and ZoneBorn are parallel, so one index names one zone in all three;
        /// each add, merge and parse updates all three together. x, y and z are the centre and w is
        /// the radius.
        /// </summary>
        internal static readonly List<Vector4> ZoneList = new List<Vector4>();
        static readonly List<bool> ZoneTrail = new List<bool>();
        static readonly List<float> ZoneBorn = new List<float>();
        internal static HashSet<int> FrozenSet { get { return Frozen; } }
        internal static int BaseMax { get { return _baseMax; } }
        internal static IReadOnlyList<Vector4> ZonesNow { get { return ZoneList; } }
        internal static IReadOnlyList<float> ZoneBornNow { get { return ZoneBorn; } }

        static bool Writable { get { return _host && _seq != 0; } }

        // Host. Adds to what is already on the list; thawed ids are never frozen again. Capped
        // at MaxItems: once full, further items stay unfrozen.
        internal static void HostFreeze(IEnumerable<int> viewIds)
        {
            // Without an active sequence, or on a non-host, the call changes nothing.
            if (!Writable || viewIds == null)
            {
                return;
            }
            var changed = false;
            foreach (var id in viewIds)
            {
                // Ids must be positive because PackItems encodes thawed ids as negatives and
                // ParseItems drops zeros.
                if (id <= 0 || Thawed.Contains(id) || Frozen.Contains(id))
                {
                    continue;
                }
                // This breaks rather than continues, so the remaining ids in the batch are not
                // examined once the set is full.
                if (Frozen.Count >= MaxItems)
                {
                    if (!_itemsFullLogged)
                    {
                        _itemsFullLogged = true;
                        Plugin.Log.LogInfo($"{Tag} frozen-item set full ({MaxItems}), further items stay unfrozen.");
                    }
                    break;
                }
                Frozen.Add(id);
                changed = true;
            }
            // The event fires once per call, however many ids were added.
            if (changed)
            {
                _itemsDirty = true;
                FinalAscentShockFrost.RaiseItemsChanged();
            }
        }

        internal static void HostThawItem(int viewId)
        {
            if (!Writable)
            {
                return;
            }
            var removed = Frozen.Remove(viewId);
            // The packet is marked dirty if the id is newly thawed or has just left Frozen, but
            // the event fires only when Frozen changed. Thawing an id that is already thawed and
            // not frozen does nothing.
            if (Thawed.Add(viewId) | removed)
            {
                _itemsDirty = true;
                if (removed)
                {
                    FinalAscentShockFrost.RaiseItemsChanged();
                }
            }
        }

        // A destroyed PhotonView: forget it so the next write does not pack a dead id. Never
        // records a thaw.
        internal static void HostPrune(int viewId)
        {
            // Only Frozen is touched, so an id that is already in Thawed stays there.
            if (Writable && Frozen.Remove(viewId))
            {
                _itemsDirty = true;
                FinalAscentShockFrost.RaiseItemsChanged();
            }
        }

        // Host: raises the recorded highest view id.
        internal static void HostBaseMax(int viewId)
        {
            // The value only ever rises; a lower id is ignored.
            if (Writable && viewId > _baseMax)
            {
                _baseMax = viewId;
                _itemsDirty = true;
            }
        }

        internal static bool WasThawed(int viewId)
        {
            // Without an active sequence this is false for every id.
            return _seq != 0 && Thawed.Contains(viewId);
        }

        internal static void HostAddZone(Vector4 zone, bool trail)
        {
            // The radius must be positive because PackZones stores the trail flag in its sign; a
            // zero radius would read back as a non-trail zone.
            if (!Writable || zone.w <= 0f)
            {
                return;
            }
            // Merging first keeps the pool at MaxZones once the new zone is added.
            if (ZoneList.Count >= MaxZones)
            {
                Merge();
            }
            ZoneList.Add(zone);
            ZoneTrail.Add(trail);
            // This is the host's own clock; clients date zones themselves in ParseZones.
            ZoneBorn.Add(Time.time);
            _zonesDirty = true;
            // The host raises the event at once, while clients raise it when ParseZones sees the
            // zone arrive.
            FinalAscentShockFrost.RaiseZoneAdded(zone);
        }

        internal static void HostTide(float normalizedTime)
        {
            if (!Writable)
            {
                return;
            }
            // The value is stored as given, with no range check.
            _tide = normalizedTime;
            _hasTide = true;
            _tideDirty = true;
        }

        internal static bool TryTide(out float normalizedTime)
        {
            // The out value is assigned even when the result is false.
            normalizedTime = _tide;
            return _seq != 0 && _hasTide;
        }

        // Resets the local state (the host also clears the room keys) and starts a new sequence.
        internal static void Begin(int seq, bool host)
        {
            // _host is set before Clear because Clear removes the room keys only for a host. _seq
            // is set after Clear because Clear zeroes it.
            _host = host;
            Clear();
            _seq = seq;
        }

        // Host: flush at most once a second. Non-host: read the room's state.
        internal static void Frame(bool host)
        {
            if (_seq == 0)
            {
                return;
            }
            if (host)
            {
                Flush();
            }
            else
            {
                Read();
            }
        }

        // Host swap (migration). The new host adopts the room's current state; everyone else
        // just mirrors.
        internal static void SwitchHost(bool host)
        {
            _host = host;
            if (host)
            {
                // Clearing the seen objects makes Read parse all three keys, even when the room
                // still holds the same objects. Clearing the dirty flags keeps stale local changes
                // from being written over what the room already has.
                _seenTide = _seenZones = _seenItems = null;
                _tideDirty = _zonesDirty = _itemsDirty = false;
                Read();
                // The new host's first write waits a full FlushEvery after adoption.
                _flushedAt = Time.time;
                Plugin.Log.LogInfo($"{Tag} adopted {Frozen.Count} frozen, {Thawed.Count} thawed items, {ZoneList.Count} zones"
                                   + (_hasTide ? ", tide" : "") + " from the room.");
            }
            else
            {
                // With the seen objects cleared, the next Read re-parses every key. Setting
                // _caughtUp stops ParseZones from treating this client as a late joiner, so only
                // zones it does not already hold raise events.
                _seenTide = _seenZones = _seenItems = null;
                _caughtUp = true;
            }
        }

        // Host. Writes whatever changed, at most once per FlushEvery.
        internal static void Flush()
        {
            // For example, with FlushEvery at 1, a change made 0.4 s after the last write waits
            // until a later Frame.
            if (!Writable || (!_itemsDirty && !_zonesDirty && !_tideDirty) || Time.time - _flushedAt < FlushEvery)
            {
                return;
            }
            // The timestamp is taken before the room check, so a failed attempt also waits a full
            // interval.
            _flushedAt = Time.time;
            if (!PhotonNetwork.InRoom || PhotonNetwork.CurrentRoom == null)
            {
                // Outside a room, pending changes are dropped rather than kept for the next write.
                _tideDirty = _zonesDirty = _itemsDirty = false;
                return;
            }
            var props = new Hashtable();
            if (_itemsDirty)
            {
                props[Items] = PackItems();
            }
            if (_zonesDirty)
            {
                props[Zones] = PackZones();
            }
            if (_tideDirty)
            {
                // The sequence number is sent as a float beside the tide; Read casts it back to
                // int to compare.
                props[Tide] = new[] { (float)_seq, _tide };
            }
            // The flags are cleared before the send, so changes made afterwards set them again.
            _tideDirty = _zonesDirty = _itemsDirty = false;
            PhotonNetwork.CurrentRoom.SetCustomProperties(props);
        }

        // Host: removes the room keys. Everyone: forgets the local state.
        internal static void Clear()
        {
            if (_host && PhotonNetwork.InRoom)
            {
                var current = PhotonNetwork.CurrentRoom?.CustomProperties;
                Hashtable remove = null;
                var keys = new[] { Items, Zones, Tide };
                for (var i = 0; i < keys.Length; i++)
                {
                    // Only keys that are present and non-null are listed, and nothing is sent when
                    // none are. A null value removes a room property in Photon.
                    if (current != null && current.TryGetValue(keys[i], out var v) && v != null)
                    {
                        remove = remove ?? new Hashtable();
                        remove[keys[i]] = null;
                    }
                }
                if (remove != null)
                {
                    PhotonNetwork.CurrentRoom.SetCustomProperties(remove);
                }
            }
            _seq = 0;
            Frozen.Clear();
            Thawed.Clear();
            _baseMax = 0;
            ZoneList.Clear();
            ZoneTrail.Clear();
            ZoneBorn.Clear();
            _hasTide = false;
            _tide = 0f;
            _tideDirty = _zonesDirty = _itemsDirty = false;
            _flushedAt = -FlushEvery * 100f;
            _merges = 0;
            _fullLogged = false;
            _itemsFullLogged = false;
            _seenTide = _seenZones = _seenItems = null;
            // Resetting _caughtUp lets the next non-empty zone list after Begin be adopted as a
            // late join.
            _caughtUp = false;
        }

        // ---- packing ------------------------------------------------------------------------

        // [seq, baseMax, then each frozen id, then each listed thawed id negated].
        static int[] PackItems()
        {
            // ListedThawed returns a shared scratch list that is valid only until its next call.
            // For example, seq 3, baseMax 50, Frozen {7, 9} and thawed {4} pack as [3, 50, 7, 9,
            // -4]; frozen ids follow HashSet enumeration order.
            var thawed = ListedThawed();
            var props = new int[2 + Frozen.Count + thawed.Count];
            props[0] = _seq;
            props[1] = _baseMax;
            var j = 2;
            foreach (var id in Frozen)
            {
                props[j++] = id;
            }
            foreach (var id in thawed)
            {
                props[j++] = -id;
            }
            return props;
        }

        // Everything, while it fits; past MaxThawedListed, the ones closest to a living player,
        // plus any further ones still within ListMeters.
        static readonly List<int> ListedScratch = new List<int>();
        static readonly List<Vector3> PlayersScratch = new List<Vector3>();

        /// <summary>
        /// For example, with 650 thawed ids, each is ranked by its distance to the nearest living
        /// player. The first 600 are kept, and more are kept while the next one is within 400 m.
        /// </summary>
        static List<int> ListedThawed()
        {
            var ids = ListedScratch;
            ids.Clear();
            ids.AddRange(Thawed);
            if (ids.Count <= MaxThawedListed)
            {
                return ids;
            }
            var players = LivingPlayers();
            var far = new Dictionary<int, float>(ids.Count);
            foreach (var id in ids)
            {
                var view = PhotonView.Find(id);
                // A view that no longer exists, or a world with no living players, gives
                // float.MaxValue. Such ids sort last and are never kept past the cap, so with
                // nobody alive exactly MaxThawedListed ids stay.
                far[id] = view == null ? float.MaxValue : NearestMeters(view.transform.position, players);
            }
            ids.Sort((a, b) => far[a].CompareTo(far[b]));
            var keep = MaxThawedListed;
            // The ids are already sorted by distance, so the loop stops at the first one beyond
            // ListMeters.
            while (keep < ids.Count && far[ids[keep]] <= ListMeters)
            {
                keep++;
            }
            ids.RemoveRange(keep, ids.Count - keep);
            return ids;
        }

        // [seq, then per zone x, y, z, radius with the radius negated when it is not a trail].
        static float[] PackZones()
        {
            // For example, at seq 3 a trail zone (1, 2, 3, r 5) and a non-trail zone (0, 0, 0, r
            // 2) pack as [3, 1, 2, 3, 5, 0, 0, 0, -2].
            var props = new float[1 + ZoneList.Count * 4];
            props[0] = _seq;
            for (var i = 0; i < ZoneList.Count; i++)
            {
                var z = ZoneList[i];
                props[1 + i * 4] = z.x;
                props[2 + i * 4] = z.y;
                props[3 + i * 4] = z.z;
                props[4 + i * 4] = ZoneTrail[i] ? z.w : -z.w;
            }
            return props;
        }

        // The pool is full: fold the pair with the smallest enclosing sphere. First among trail
        // zones more than FarMeters from every living player, then among any trail zones, then
        // among all zones.
        static readonly List<bool> FarScratch = new List<bool>();

        static void Merge()
        {
            var players = LivingPlayers();
            var n = ZoneList.Count;
            // Each zone's far flag is computed once per merge. With no living player,
            // NearestMeters returns float.MaxValue, so every zone counts as far.
            var far = FarScratch; far.Clear();
            for (var i = 0; i < n; i++)
            {
                var z = ZoneList[i];
                far.Add(NearestMeters(new Vector3(z.x, z.y, z.z), players) > FarMeters);
            }
            var mergeA = -1;
            var mergeB = -1;
            // Pass 0 pairs only trail zones that are both far, pass 1 any two trail zones, and
            // pass 2 any two zones. The loop stops after the first pass that finds a pair.
            for (var pass = 0; pass < 3 && mergeA < 0; pass++)
            {
                var best = float.MaxValue;
                for (var i = 0; i < n; i++)
                {
                    if (pass < 2 && !ZoneTrail[i])
                    {
                        continue;
                    }
                    if (pass == 0 && !far[i])
                    {
                        continue;
                    }
                    for (var k = i + 1; k < n; k++)
                    {
                        if (pass < 2 && !ZoneTrail[k])
                        {
                            continue;
                        }
                        if (pass == 0 && !far[k])
                        {
                            continue;
                        }
                        var enclosing = Enclose(ZoneList[i], ZoneList[k]);
                        // The comparison is strict, so a tie keeps the first pair found.
                        if (enclosing.w < best)
                        {
                            best = enclosing.w;
                            mergeA = i;
                            mergeB = k;
                        }
                    }
                }
            }
            // No pair exists only when fewer than two zones are eligible in the last pass.
            if (mergeA < 0)
            {
                return;
            }
            // mergeA is always the lower index, so the fold lands there and removing mergeB shifts
            // no earlier entry. The result is a trail zone only if both were, and it keeps the
            // older birth time.
            ZoneList[mergeA] = Enclose(ZoneList[mergeA], ZoneList[mergeB]);
            ZoneTrail[mergeA] = ZoneTrail[mergeA] && ZoneTrail[mergeB];
            ZoneBorn[mergeA] = Mathf.Min(ZoneBorn[mergeA], ZoneBorn[mergeB]);
            ZoneList.RemoveAt(mergeB);
            ZoneTrail.RemoveAt(mergeB);
            ZoneBorn.RemoveAt(mergeB);
            _merges++;
            // The first merge is logged, and after that every fiftieth.
            if (!_fullLogged)
            {
                _fullLogged = true;
                Plugin.Log.LogInfo($"{Tag} thaw zone limit {MaxZones} reached - merging zones from now on.");
            }
            else if (_merges % 50 == 0)
            {
                Plugin.Log.LogInfo($"{Tag} {_merges} thaw zone merges so far.");
            }
        }

        // Sphere enclosing both: within the larger one is that one back unchanged (keeps its origin and its trail)
        static Vector4 Enclose(Vector4 p, Vector4 q)
        {
            var a = new Vector3(p.x, p.y, p.z);
            var b = new Vector3(q.x, q.y, q.z);
            var d = Vector3.Distance(a, b);
            // One sphere already covers the other when the distance plus the smaller radius fits
            // inside the larger radius.
            if (d + q.w <= p.w)
            {
                return p;
            }
            if (d + p.w <= q.w)
            {
                return q;
            }
            // For example, p at (0, 0, 0) with r 2 and q at (6, 0, 0) with r 1 give d 6 and r 4.5.
            // The centre is moved (4.5 - 2) / 6 of the way to b, landing at (2.5, 0, 0), so the
            // sphere spans -2 to 7.
            var r = (d + p.w + q.w) * 0.5f;
            // The small-distance guard avoids dividing by a near-zero d.
            var c = d > 0.0001f ? a + (b - a) * ((r - p.w) / d) : a;
            return new Vector4(c.x, c.y, c.z, r);
        }

        static List<Vector3> LivingPlayers()
        {
            // This returns the shared scratch list, rebuilt on every call.
            var players = PlayersScratch;
            players.Clear();
            var all = PlayerHandler.GetAllPlayerCharacters();
            for (var i = 0; i < all.Count; i++)
            {
                var character = all[i];
                if (character != null && character.data != null && !character.data.dead)
                {
                    // Center positions are in game units; NearestMeters converts the distances.
                    players.Add(character.Center);
                }
            }
            return players;
        }

        // Meters, over whoever is alive; float.MaxValue when nobody is.
        static float NearestMeters(Vector3 point, List<Vector3> players)
        {
            var nearest = float.MaxValue;
            for (var i = 0; i < players.Count; i++)
            {
                nearest = Mathf.Min(nearest, Vector3.Distance(point, players[i]));
            }
            // float.MaxValue is returned unscaled so that multiplying it cannot overflow to
            // infinity.
            return nearest == float.MaxValue ? nearest : nearest * CharacterStats.unitsToMeters;
        }

        // ---- client -------------------------------------------------------------------------

        static readonly HashSet<int> NewFrozen = new HashSet<int>();
        static readonly HashSet<int> NewThawed = new HashSet<int>();
        static readonly List<Vector4> NewZones = new List<Vector4>();
        static readonly List<bool> NewTrail = new List<bool>();
        static readonly List<float> NewBorn = new List<float>();
        static readonly List<bool> NewMerged = new List<bool>();
        static readonly List<Vector4> WasZones = new List<Vector4>();
        /// <summary>
        /// These hold the last object read for each key. Read compares them by reference, so a key
        /// is re-parsed only when the room holds a different object; an absent key reads as null.
        /// </summary>
        static object _seenTide;
        static object _seenZones;
        static object _seenItems;
        static bool _caughtUp;

        // Mirrors each room key that changed since the last read.
        static void Read()
        {
            // Outside a room, the local state is left as it is.
            var props = PhotonNetwork.InRoom ? PhotonNetwork.CurrentRoom?.CustomProperties : null;
            if (props == null)
            {
                return;
            }
            props.TryGetValue(Items, out var items);
            if (items != _seenItems)
            {
                _seenItems = items;
                ParseItems(items as int[]);
            }
            props.TryGetValue(Zones, out var zones);
            if (zones != _seenZones)
            {
                _seenZones = zones;
                ParseZones(zones as float[]);
            }
            props.TryGetValue(Tide, out var tide);
            if (tide != _seenTide)
            {
                _seenTide = tide;
                var t = tide as float[];
                // The tide counts only when its sequence matches the local one.
                _hasTide = t != null && t.Length >= 2 && (int)t[0] == _seq;
                _tide = _hasTide ? t[1] : 0f;
            }
        }

        // Positive entries are frozen ids, negative ones thawed ids. A packet from another
        // sequence reads as empty.
        static void ParseItems(int[] all)
        {
            NewFrozen.Clear();
            NewThawed.Clear();
            var baseMax = 0;
            // For example, [3, 50, 7, -4] with _seq 3 gives baseMax 50, Frozen {7} and Thawed {4}.
            // A null packet, a too-short one or one from another sequence clears both sets and
            // sets baseMax to 0.
            if (all != null && all.Length >= 2 && all[0] == _seq)
            {
                baseMax = all[1];
                for (var i = 2; i < all.Length; i++)
                {
                    if (all[i] > 0)
                    {
                        NewFrozen.Add(all[i]);
                    }
                    else if (all[i] < 0)
                    {
                        NewThawed.Add(-all[i]);
                    }
                }
            }
            _baseMax = baseMax;
            // The comparison runs before Frozen is replaced, which is what decides whether the
            // event fires.
            var changed = !Frozen.SetEquals(NewFrozen);
            // Thawed follows every item packet; only a change to the frozen set raises the event.
            Thawed.Clear();
            Thawed.UnionWith(NewThawed);
            if (changed)
            {
                Frozen.Clear();
                Frozen.UnionWith(NewFrozen);
                FinalAscentShockFrost.RaiseItemsChanged();
            }
        }

        // Replaces the zone list with the room's. A zone seen before keeps its age; a zone that
        // encloses dropped ones (a host-side merge) takes the oldest of their ages and raises no
        // event. A late joiner adopts the whole list silently, with new zones dated a minute back.
        static void ParseZones(float[] all)
        {
            NewZones.Clear();
            NewTrail.Clear();
            NewBorn.Clear();
            NewMerged.Clear();
            if (all != null && all.Length >= 1 && (int)all[0] == _seq)
            {
                // Entries are read in groups of four; a trailing group with fewer than four values
                // is ignored.
                for (var i = 1; i + 3 < all.Length; i += 4)
                {
                    var r = all[i + 3];
                    // The radius is stored without its sign, and only a positive value marks a
                    // trail zone.
                    NewZones.Add(new Vector4(all[i], all[i + 1], all[i + 2], Mathf.Abs(r)));
                    NewTrail.Add(r > 0f);
                }
            }
            // late is fixed before _caughtUp is set, so the first non-empty list is adopted
            // silently. An empty list leaves _caughtUp false.
            var late = !_caughtUp && FinalAscentShockFrost.LateJoin;
            if (NewZones.Count > 0)
            {
                _caughtUp = true;
            }
            var now = Time.time;
            for (var i = 0; i < NewZones.Count; i++)
            {
                var zone = NewZones[i];
                // A zone that exactly matches one already held keeps that zone's birth time.
                var kept = ZoneList.IndexOf(zone);
                if (kept >= 0)
                {
                    NewBorn.Add(ZoneBorn[kept]);
                    NewMerged.Add(false);
                    continue;
                }
                var born = late ? now - 60f : now;
                var overlap = false;
                for (var k = 0; k < ZoneList.Count; k++)
                {
                    var other = ZoneList[k];
                    // Only old zones that are missing from the new list can be merge sources. A
                    // new zone that covers one of them takes the earliest of their ages and is
                    // marked merged.
                    if (NewZones.IndexOf(other) >= 0)
                    {
                        continue;
                    }
                    if (Contains(zone, other))
                    {
                        born = Mathf.Min(born, ZoneBorn[k]);
                        overlap = true;
                    }
                }
                NewBorn.Add(born);
                NewMerged.Add(overlap);
            }
            // The previous list is kept so the event pass can tell new zones from old ones.
            var was = WasZones;
            was.Clear();
            was.AddRange(ZoneList);
            ZoneList.Clear();
            ZoneList.AddRange(NewZones);
            ZoneTrail.Clear();
            ZoneTrail.AddRange(NewTrail);
            ZoneBorn.Clear();
            ZoneBorn.AddRange(NewBorn);
            if (late)
            {
                return;
            }
            for (var i = 0; i < NewZones.Count; i++)
            {
                // An event fires only for a zone that is neither a merge result nor already held.
                if (!NewMerged[i] && was.IndexOf(NewZones[i]) < 0)
                {
                    FinalAscentShockFrost.RaiseZoneAdded(NewZones[i]);
                }
            }
        }

        // True if `outer` covers `inner` entirely.
        static bool Contains(Vector4 outer, Vector4 inner)
        {
            var d = new Vector3(outer.x - inner.x, outer.y - inner.y, outer.z - inner.z);
            // The 0.01 tolerance absorbs float rounding from Enclose. For example, outer (2.5, 0,
            // 0, r 4.5) and inner (6, 0, 0, r 1) give 3.5 + 1 ≤ 4.51, which is true.
            return d.magnitude + inner.w <= outer.w + 0.01f;
        }
    }
}
