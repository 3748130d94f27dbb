using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Text;
using HarmonyLib;
using ExitGames.Client.Photon;
using Peak.Afflictions;
using Photon.Pun;
using Photon.Realtime;
using UnityEngine;
using UnityEngine.SceneManagement;
using Zorro.Core;

namespace TrueFinalAscent
{
    // HARVEST MOON - while the Blue Moon is up, berries grow back on the level's own bushes and
    // edible mushrooms sprout near the players. Each bush in reach is judged once: whether it grows
    // at all, and then what it grows. Only safe berries and safe mushrooms ever grow; poisonous ones
    // and bad mushroom effects never do. Mushroom budgets are per player and reset per stage under
    // perma weather. The host decides everything, and the room is shown what happened.
    // Every grown item pops with a cartoon wobble, a puff and a swell.
    internal sealed class FinalAscentHarvestMoon : MonoBehaviour
    {
        private const string Tag = "[FinalAscent] Harvest Moon:";
        internal const string RoomKey = "APXEHM";
        private const float BushRange = 35f;    // metres around a living player
        private const float BushShare = 0.75f;  // share of the bushes in reach that grow at all
        private const string Yuzu = "Winterberry Yellow";
        private const string LevelKey = "moon";
        private const string XKey = "x.moon";
        // Seconds between berry passes.
        private const float BerryLeast = 0.6f;
        private const float BerryMost = 1.6f;
        private static float YuzuChance => FinalAscentFierce.Pick(LevelKey, 0.20f, 0.15f, 0.10f, 0.05f);
        private const int ShroomLeast = 1, ShroomMost = 2;   // per player per stage
        private const float ShroomFirstLeast = 3f, ShroomFirstMost = 9f;
        private const float ShroomGapLeast = 6f, ShroomGapMost = 14f;
        private const float ShroomNear = 1.5f, ShroomFar = 5f;             // ring around the player, metres
        private const float ShroomFlat = 0.75f;                            // only flat ground roots a shroom
        private const float Step = 0.5f;                                   // growth scan, seconds
        private const float GrowLift = 0.5f;                               // above this there is a moon to feed it
        private const float PopLate = 3f;                                  // a published pop older than this is ignored
        private const float PopSeconds = 0.35f;
        private const float PopOver = 1.25f;

        private static FinalAscentHarvestMoon _instance;

        private readonly Dictionary<int, bool> _bushPick = new Dictionary<int, bool>();
        private readonly HashSet<int> _bushDone = new HashSet<int>();
        private readonly Dictionary<int, Plot> _scouts = new Dictionary<int, Plot>();   // per player (actor) on this stage
        private readonly Dictionary<string, bool> _safe = new Dictionary<string, bool>();
        private readonly List<string> _safeBerries = new List<string>();
        private readonly List<string> _safeShrooms = new List<string>();
        private readonly List<BerryBush> _candidates = new List<BerryBush>();
        private readonly List<Character> _living = new List<Character>();
        private readonly List<Vector4> _pops = new List<Vector4>();
        private BerryBush[] _bushes;
        private float _scanAt, _stepAt, _berryAt;
        private bool _listed, _growing;
        private int _berries, _shrooms;
        private const int NoStage = int.MinValue;   // never used as a real stage key (ints can be negative)
        private const int VanillaKeys = 100000;     // the vanilla lane's keys, above the fort's stage range
        private int _stage = NoStage;               // the stage the per-player budgets were rolled for
        private string _seen = "";

        // Which growing yuzus were seen whole, so their pickup - not any old pickup - counts.
        private static readonly HashSet<int> GrownYuzus = new HashSet<int>();
        // The pop's cartoon wobbles and their gains.
        private static readonly (string clip, float gain)[] Plops = {
            ("Au_CartoonWobble7", 0.037f),
            ("Au_Cartoon_Wobble1", 0.63f),
            ("Au_Cartoon_Wobble2", 0.50f),
        };
        private const float PlopGain = 1.4f;
        private int _plopNext;
        private readonly List<AudioClip> _plopClips = new List<AudioClip>();
        private readonly List<float> _plopVolumes = new List<float>();

        internal static void Begin(bool harvest)
        {
            if (_instance == null)
            {
                var go = new GameObject("FA_HarvestMoon");
                DontDestroyOnLoad(go);
                _instance = go.AddComponent<FinalAscentHarvestMoon>();
            }
            // A Begin without harvest only makes sure the persistent object exists; it leaves all
            // state as it was.
            if (!harvest) return;
            var self = _instance;
            self._bushPick.Clear(); self._bushDone.Clear(); self._scouts.Clear();
            self._safe.Clear(); self._safeBerries.Clear(); self._safeShrooms.Clear();
            // Every stage and pick record is dropped, so the next step relists the safe items and
            // judges every bush afresh.
            self._listed = false; self._bushes = null; self._berries = 0; self._shrooms = 0;
            self._growing = false; self._stage = NoStage;
            self._berryAt = Time.time + UnityEngine.Random.Range(BerryLeast, BerryMost);
        }

        // Each player's mushroom budget restarts with the stage - once a stage, not once a break.
        private void Restage()
        {
            // Budgets reset per stage only under perma, extreme moon weather. Otherwise they last
            // until the next Begin.
            if (!FinalAscentPerma.Is(LevelKey) || !FinalAscentWeather.RunsExtreme(LevelKey)) return;
            int key = StageKey();
            if (key == NoStage || key == _stage) return;
            // True only when a stage was already recorded. The first stage after Begin is just
            // noted, since Begin has already cleared the budgets; only a later change of stage
            // clears them again.
            bool first = _stage != NoStage;
            _stage = key;
            if (!first) return;
            _scouts.Clear(); _bushDone.Clear(); _bushPick.Clear();   // the new stage's own menu and crop
            Plugin.Log.LogInfo($"{Tag} new stage {key} - mushroom budgets and bushes reset (perma weather).");
        }

        // The stage the sky is in now: the fort's stage once it is built, the vanilla segment otherwise.
        // The vanilla band sits above the fort's stage range, so the keys cannot collide.
        private static int StageKey()
        {
            if (FinalAscent.Active) return FinalAscentBuilder.Ready ? FinalAscentRoom.Stage : NoStage;
            var map = Singleton<MapHandler>.Instance;
            // Segment 2 gives key 100002, well clear of the fort's stage numbers.
            return map == null ? NoStage : VanillaKeys + (int)map.GetCurrentSegment();
        }

        internal static void Picked(Item item, Character who)
        {
            // Counts only for the local player, only once the picked item is inactive, and only
            // for a view id this client saw swell in as a yuzu. Remove both checks and forgets it,
            // so a second interaction cannot count again.
            if (GrownYuzus.Count == 0 || who == null || !who.IsLocal || item == null
                || item.photonView == null || item.gameObject.activeSelf
                || !GrownYuzus.Remove(item.photonView.ViewID) || !item.name.StartsWith(Yuzu, StringComparison.Ordinal)) return;
            FinalAscentWeatherApi.Deed(XKey, 256, 1f);
        }

        internal static void ForgetYuzus() => GrownYuzus.Clear();

        // Grows what the moon is owing; every decision is the host's alone, shown to the rest of the
        // room.
        private void Update()
        {
            Listen();
            // One clip is looked up per frame. A clip that cannot be found is skipped for good,
            // because the index moves on either way.
            if (FinalAscentBlueMoonSky.Harvesting && _plopNext < Plops.Length)
            {
                var clip = FinalAscentLarder.Sound(Plops[_plopNext].clip);
                if (clip != null) { _plopClips.Add(clip); _plopVolumes.Add(Plops[_plopNext].gain * PlopGain); }
                _plopNext++;
            }
            // Only the master client in a room grows anything, and only while the moon is wanted,
            // harvesting and lifted at least 0.5. Other clients only listen.
            bool on = FinalAscentBlueMoonSky.Harvesting && FinalAscentBlueMoonSky.Wanted
                && FinalAscentBlueMoonSky.Lift >= GrowLift && PhotonNetwork.InRoom && PhotonNetwork.IsMasterClient
                && !FinalAscentPlace.AtAirport();
            if (on != _growing)
            {
                _growing = on;
                if (!on && (_berries > 0 || _shrooms > 0))
                    Plugin.Log.LogInfo($"{Tag} garden rests ({_berries} berr(ies), {_shrooms} mushroom(s) grown so far).");
            }
            // Growth runs at most every 0.5 seconds, whatever the frame rate.
            if (!on || Time.time < _stepAt) return;
            _stepAt = Time.time + Step;
            Grow(Time.time);
        }

        private void Grow(float now)
        {
            // The safe lists are built on the first step after Begin rather than at Begin itself.
            if (!_listed) { _listed = true; ListSafe(); }
            Restage();
            _living.Clear();
            var all = Character.AllCharacters;
            foreach (var c in all)
                if (c != null && c.data != null && !c.isBot && !c.data.dead && !c.data.isScoutmaster) _living.Add(c);
            // With nobody alive, _berryAt is not advanced, so a berry pass runs at the first step
            // when someone is alive again.
            if (_living.Count == 0) return;
            _pops.Clear();
            if (now >= _berryAt)
            {
                _berryAt = now + UnityEngine.Random.Range(BerryLeast, BerryMost);
                Berry(now);
            }
            foreach (var who in _living) Shroom(who, now);
            if (_pops.Count > 0) Publish();
        }

        // Only a bush with someone near to find it; a bush is judged once (for its share, for good);
        // a tried bush is done whether or not it had a free spot.
        private void Berry(float now)
        {
            if (_bushes == null || now >= _scanAt)
            {
                // The bush list is refreshed at most every 10 seconds. Bushes destroyed in between
                // are caught by the null check.
                _bushes = FindObjectsByType<BerryBush>(FindObjectsInactive.Exclude, FindObjectsSortMode.None);
                _scanAt = now + 10f;
            }
            // Range in game units. 35 m divided by unitsToMeters, compared squared to avoid square
            // roots.
            float r = BushRange / CharacterStats.unitsToMeters, rSqr = r * r;
            _candidates.Clear();
            foreach (var bush in _bushes)
            {
                if (bush == null || !bush.isActiveAndEnabled) continue;
                int inst = bush.GetInstanceID();
                // A bush out of reach is neither judged nor marked. It stays open until a living
                // player comes within range.
                if (_bushDone.Contains(inst) || !Near(bush.transform.position, rSqr)) continue;
                if (!_bushPick.TryGetValue(inst, out bool pick))
                {
                    // Judged once per bush and remembered, so walking away and back cannot reroll
                    // it. With a share of 0.75, about 3 in 4 bushes in reach grow at all.
                    pick = UnityEngine.Random.value < BushShare;
                    _bushPick[inst] = pick;
                }
                if (pick) _candidates.Add(bush);
            }
            // Up to three bushes per pass, so a few without room do not starve the ones with room.
            for (int tries = 0; tries < 3 && _candidates.Count > 0; tries++)
            {
                int i = UnityEngine.Random.Range(0, _candidates.Count);
                var bush = _candidates[i];
                _candidates.RemoveAt(i);
                _bushDone.Add(bush.GetInstanceID());
                var spot = FreeSpot(bush);
                if (spot != null && Hang(bush, spot)) return;
            }
        }

        private bool Near(Vector3 at, float reachSqr)
        {
            foreach (var c in _living)
                if ((c.Center - at).sqrMagnitude < reachSqr) return true;
            return false;
        }

        // The bush's own loot decides what it grows. The instantiation is guarded: a networked item
        // the game cannot place right then must cost the pass, not the frame.
        private bool Hang(BerryBush bush, Transform spot)
        {
            string berry = null;
            // A loot table gets up to four draws to land on a safe berry. A fixed prefab can only
            // ever give the same result, so it is drawn once.
            for (int t = 0; t < 4 && berry == null; t++)
            {
                var drawn = bush.spawnMode != Spawner.SpawnMode.FixedPrefab      // a table's prefabs are in the item database
                    ? LootData.GetRandomItem(bush.spawnPool, false) : bush.spawnedObjectPrefab;
                if (drawn != null && Safe(drawn.GetComponent<Item>())) berry = drawn.name;
                if (bush.spawnMode == Spawner.SpawnMode.FixedPrefab) break;
            }
            // A draw that is not safe, or a yuzu the weather holds back, is redrawn from the safe
            // berries; none left leaves the pass unspent.
            bool hold = FinalAscentWeatherApi.Impossible(LevelKey);
            // Redraw when the draw is a yuzu the weather holds back, or when no safe berry was
            // drawn at all. Any other draw, including a yuzu while nothing holds it, is kept as it
            // is.
            if (berry == Yuzu ? hold : berry == null)
            {
                berry = null;
                int keep = 0;
                // Counts the safe berries the loop below may still land on. With none, the loop
                // never runs, berry stays null and the pass is left unspent instead of spinning
                // forever.
                foreach (var name in _safeBerries) keep += hold && name == Yuzu ? 0 : 1;
                while (keep > 0 && (berry == null || (hold && berry == Yuzu)))
                    berry = _safeBerries[UnityEngine.Random.Range(0, _safeBerries.Count)];
                if (berry == null || (hold && berry == Yuzu)) return false;
            }
            if (_safeBerries.Contains(Yuzu) && UnityEngine.Random.value < YuzuChance) berry = Yuzu;
            try
            {
                var obj = PhotonNetwork.InstantiateItemRoom(berry, spot.position, Quaternion.identity, true);
                var item = obj != null ? obj.GetComponent<Item>() : null;
                // A null component means no berry. The bush is still marked done.
                if (item == null) return false;     // the network declined the berry right then
                if (bush.spawnUpTowardsTarget != null)
                {
                    obj.transform.up = (bush.spawnUpTowardsTarget.position - obj.transform.position).normalized;
                    obj.transform.Rotate(Vector3.up, UnityEngine.Random.Range(0f, 360f), Space.Self);
                }
                if (bush.spawnTransformIsSpawnerTransform)
                {
                    obj.transform.rotation = spot.rotation;
                    obj.transform.Rotate(Vector3.up, UnityEngine.Random.Range(0f, 360f), Space.Self);
                }
                // Kinematic across the network, so the item hangs or stands where it grew instead
                // of falling.
                item.SetKinematicNetworked(true, obj.transform.position, obj.transform.rotation);
                _berries++;
                FinalAscentWeatherApi.Deed(XKey, 255, 1f);
                Note(item, spot.position);
                if (_berries == 1) Plugin.Log.LogInfo($"{Tag} first berry ({berry}) grew on a bush.");
                return true;
            }
            catch (Exception e) { Plugin.Log.LogWarning($"{Tag} berry did not grow ({e.Message})."); return false; }
        }

        // Budget, ring and surface: flat-enough ground, never under water, not taken and in sight of
        // the player; only a safe mushroom, and budgets that run out, waiting per player.
        private void Shroom(Character who, float now)
        {
            // Players without a view all share actor 0 and so share a single budget.
            int who_id = who.refs?.view != null ? who.refs.view.OwnerActorNr : 0;
            if (!_scouts.TryGetValue(who_id, out var plot))
            {
                // Integer Range excludes its maximum, hence +1. Each player wants 1 or 2
                // mushrooms.
                plot = new Plot { Want = UnityEngine.Random.Range(ShroomLeast, ShroomMost + 1), Next = now + UnityEngine.Random.Range(ShroomFirstLeast, ShroomFirstMost) };
                _scouts[who_id] = plot;
            }
            if (plot.Had >= plot.Want || now < plot.Next || _safeShrooms.Count == 0) return;
            if (Plant(who))
            {
                plot.Had++;
                plot.Next = now + UnityEngine.Random.Range(ShroomGapLeast, ShroomGapMost);
            }
            else plot.Next = now + 2f;     // no ground right then - look again shortly
        }

        private bool Plant(Character who)
        {
            float s = 1f / CharacterStats.unitsToMeters;
            var center = who.Center;
            for (int tries = 0; tries < 8; tries++)
            {
                var ring = UnityEngine.Random.insideUnitCircle.normalized * UnityEngine.Random.Range(ShroomNear, ShroomFar) * s;
                // The ray starts 2 m above the player's centre and reaches 6 m down, so ground
                // from 2 m above to 4 m below the player is found. A normal with y at least 0.75
                // means a slope of about 41 degrees or less.
                if (!Physics.Raycast(center + new Vector3(ring.x, 2f * s, ring.y), Vector3.down, out var hit, 6f * s, HelperFunctions.terrainMapMask, QueryTriggerInteraction.Ignore)
                    || hit.normal.y < ShroomFlat) continue;
                var spot = hit.point;
                // The point is lifted 0.1 m for the flood test. The sight line ends 0.3 m off the
                // ground along the normal, so the ground itself does not block it.
                if (FinalAscentFlood.Covers(spot + Vector3.up * 0.1f) || Taken(spot, 0.4f) || Physics.Linecast(center, spot + hit.normal * 0.3f, HelperFunctions.terrainMapMask, QueryTriggerInteraction.Ignore)) continue;
                string name = _safeShrooms[UnityEngine.Random.Range(0, _safeShrooms.Count)];
                try
                {
                    var rotation = Quaternion.Euler(0f, UnityEngine.Random.Range(0f, 360f), 0f);
                    var obj = PhotonNetwork.InstantiateItemRoom(name, spot, rotation, true);
                    var item = obj != null ? obj.GetComponent<Item>() : null;
                    if (item == null) return false;
                    Seat(obj.transform, spot.y);        // the native mesh hangs under its own pivot; its mushroom sits on the pivot
                    item.SetKinematicNetworked(true, obj.transform.position, obj.transform.rotation);
                    _shrooms++;
                    FinalAscentWeatherApi.Deed(XKey, 255, 1f);
                    Note(item, spot);
                    if (_shrooms == 1) Plugin.Log.LogInfo($"{Tag} first mushroom ({name}) sprouted near {who.characterName}.");
                    return true;
                }
                catch (Exception e) { Plugin.Log.LogWarning($"{Tag} mushroom did not sprout ({e.Message})."); return false; }
            }
            return false;
        }

        // A mushroom's visual mesh keeps its own authored offset under the pivot, so it can sink
        // into the ground it was seated on; lift it until its lowest point stands on the ground.
        private static void Seat(Transform item, float ground)
        {
            float low = float.MaxValue;
            foreach (var render in item.GetComponentsInChildren<Renderer>())
                if (render.enabled && !(render is ParticleSystemRenderer)) low = Mathf.Min(low, render.bounds.min.y);
            // A mesh whose lowest point is 0.2 below the ground is raised 0.21, leaving a 0.01
            // gap.
            if (low < float.MaxValue && low < ground) item.position += Vector3.up * (ground - low + 0.01f);
        }

        // Remembers where an item grew and its view id, for this pass's pops.
        private void Note(Item item, Vector3 at) =>
            _pops.Add(new Vector4(at.x, at.y, at.z, item.photonView != null ? item.photonView.ViewID : 0));

        private void Publish()
        {
            var inv = CultureInfo.InvariantCulture;
            var sb = new StringBuilder();
            // Wire format is "time|x,y,z,view;x,y,z,view". For example, "412.5|10.25,3,-7.5,1042"
            // is one pop at (10.25, 3, -7.5) for view 1042. Invariant culture keeps '.' as the
            // decimal mark for every client.
            sb.Append(FinalAscentWeatherCycle.Now().ToString("0.###", inv)).Append('|');
            for (int k = 0; k < _pops.Count; k++)
            {
                var p = _pops[k];   // x,y,z = the pop's spot, w = the grown item's view id
                if (k > 0) sb.Append(';');
                sb.Append(p.x.ToString("0.##", inv)).Append(',').Append(p.y.ToString("0.##", inv)).Append(',').Append(p.z.ToString("0.##", inv)).Append(',').Append(((int)p.w).ToString(inv));
                Pop(new Vector3(p.x, p.y, p.z), (int)p.w);
            }
            var value = sb.ToString();
            // Recorded before sending, so this client's own Listen sees its value as already
            // handled and does not pop every item a second time.
            _seen = value;
            if (PhotonNetwork.InRoom && PhotonNetwork.CurrentRoom != null && !PhotonNetwork.OfflineMode)
            {
                var props = new ExitGames.Client.Photon.Hashtable();
                props.Add(RoomKey, value);
                PhotonNetwork.CurrentRoom.SetCustomProperties(props);
            }
        }

        private void Listen()
        {
            var inRoom = PhotonNetwork.InRoom ? PhotonNetwork.CurrentRoom?.CustomProperties : null;
            if (inRoom == null || !inRoom.TryGetValue(RoomKey, out var raw) || raw is not string value || value == _seen) return;
            _seen = value;
            int sep = value.IndexOf('|');
            var inv = CultureInfo.InvariantCulture;
            // Rejects a value with no time or an empty one before the '|', and any pop more than 3
            // seconds off the weather clock in either direction. A client joining late or reading
            // an old property stays quiet.
            if (sep <= 0 || !double.TryParse(value.Substring(0, sep), NumberStyles.Float, inv, out var at)
                || Math.Abs(FinalAscentWeatherCycle.Elapsed(at)) > PopLate) return;
            foreach (var part in value.Substring(sep + 1).Split(';'))
            {
                var f = part.Split(',');
                if (f.Length == 4 && float.TryParse(f[0], NumberStyles.Float, inv, out var x)
                    && float.TryParse(f[1], NumberStyles.Float, inv, out var y)
                    && float.TryParse(f[2], NumberStyles.Float, inv, out var z)
                    && int.TryParse(f[3], NumberStyles.Integer, inv, out var view))
                    Pop(new Vector3(x, y, z), view);
            }
        }

        // One pop: the cartoon wobble at the item, a little dust, and - for an item this client
        // already knows - a swell from small to its own size.
        private void Pop(Vector3 at, int view)
        {
            if (_plopClips.Count > 0)
            {
                int pick = UnityEngine.Random.Range(0, _plopClips.Count);
                var voice = Voice(at);
                voice.pitch = UnityEngine.Random.Range(0.95f, 1.25f);
                // Capped at full volume. With the 1.4 boost, the gains become about 0.05, 0.88 and
                // 0.70.
                voice.PlayOneShot(_plopClips[pick], Mathf.Min(1f, _plopVolumes[pick]));
            }
            FinalAscentFoodLook.Puff(at);
            // A view id of 0 means the item had no view. It still sounds and puffs, but nothing
            // swells.
            var obj = view != 0 ? PhotonView.Find(view) : null;
            if (obj != null)
            {
                StartCoroutine(Swell(obj.transform));
                // Only a client that found the view marks it. That client can later credit the
                // pickup through Picked.
                if (obj.name.StartsWith(Yuzu, StringComparison.Ordinal)) GrownYuzus.Add(view);   // a whole yuzu's pickup counts
            }
        }

        private static IEnumerator Swell(Transform item)
        {
            var own = item.localScale;     // what the prefab already carries - restored, not guessed
            // A zero scale is left alone; growing from it would stay invisible.
            if (own.sqrMagnitude < 1e-6f) yield break;
            float t = 0f;
            while (t < PopSeconds && item != null)
            {
                float u = t / PopSeconds;
                // For the first 60% of the time the scale grows from 0.05 to 1.25, then settles
                // back to 1. At u = 0.3 the factor is 0.65.
                float f = u < 0.6f ? Mathf.Lerp(0.05f, PopOver, u / 0.6f) : Mathf.Lerp(PopOver, 1f, (u - 0.6f) / 0.4f);
                item.localScale = own * f;
                t += Time.deltaTime;
                yield return null;
            }
            // The exact prefab scale is restored, whatever frame the loop ended on.
            if (item != null) item.localScale = own;
        }

        // One source per concurrent pop, round-robin: a burst never cuts the previous sound off.
        private AudioSource[] _ring;
        private int _turn;
        private AudioSource Voice(Vector3 where)
        {
            if (_ring == null)
            {
                // Six sources. A seventh pop in a burst reuses the first source, as its turn has
                // come round again.
                _ring = new AudioSource[6];
                for (int i = 0; i < _ring.Length; i++)
                {
                    var o = new GameObject("Plop" + i);
                    o.transform.SetParent(transform, false);
                    var s = o.AddComponent<AudioSource>();
                    s.playOnAwake = false;
                    s.spatialBlend = 1f;     // placed where the berry is
                    s.minDistance = 2f;
                    s.maxDistance = 40f;
                    s.rolloffMode = AudioRolloffMode.Linear;
                    s.outputAudioMixerGroup = FinalAscentLarder.Bus();
                    _ring[i] = s;
                }
            }
            var ring = _ring[_turn];
            _turn = (_turn + 1) % _ring.Length;
            ring.transform.position = where;
            return ring;
        }

        // A free spawn spot of the bush, tried from a random start.
        private static Transform FreeSpot(BerryBush bush)
        {
            var spots = bush.spawnSpots;
            if (spots == null || spots.Count == 0) return null;
            int start = UnityEngine.Random.Range(0, spots.Count);
            for (int i = 0; i < spots.Count; i++)
            {
                var spot = spots[(start + i) % spots.Count];
                if (spot != null && !Taken(spot.position, 0.2f)) return spot;
            }
            return null;
        }

        private static readonly Collider[] Hits = new Collider[16];
        private static bool Taken(Vector3 at, float radius)
        {
            // Triggers count and every layer is tested. Only the first 16 overlaps are looked at,
            // and any collider under an Item marks the spot as taken.
            var found = Physics.OverlapSphereNonAlloc(at, radius, Hits, -1, QueryTriggerInteraction.Collide);
            for (int i = 0; i < found; i++)
                if (Hits[i] != null && Hits[i].GetComponentInParent<Item>() != null) return true;
            return false;
        }

        // Whether an item may grow: decided once per name - not named poisonous, no poison action
        // and no bad mushroom effect.
        private bool Safe(Item seed)
        {
            if (seed == null) return false;
            string name = seed.gameObject.name;
            // Each name is judged once and cached, for both the database listing and the bush
            // draws.
            if (_safe.TryGetValue(name, out var known)) return known;
            // The name test is case-sensitive.
            bool ok = !name.Contains("Poison") && !Toxic(seed) && !BadShroom(seed);
            _safe[name] = ok;
            return ok;
        }

        private void ListSafe()
        {
            try
            {
                var db = SingletonAsset<ItemDatabase>.Instance;
                var by = new Dictionary<string, Item>();
                if (db != null && db.itemLookup != null)
                    foreach (var kv in db.itemLookup)
                        if (kv.Value != null && kv.Value.gameObject != null && !by.ContainsKey(kv.Value.gameObject.name))
                            by[kv.Value.gameObject.name] = kv.Value;
                foreach (var name in FinalAscentFoodLook.Berries)
                    if (by.TryGetValue(name, out var berry) && Safe(berry)) _safeBerries.Add(name);
                foreach (var name in FinalAscentFoodLook.Shrooms)
                    if (by.TryGetValue(name, out var shroom) && Safe(shroom)) _safeShrooms.Add(name);
            }
            catch (Exception e) { Plugin.Log.LogWarning($"{Tag} the item database could not be read ({e.Message})."); }
            Plugin.Log.LogInfo($"{Tag} safe berries: {string.Join(", ", _safeBerries)}; safe mushrooms: {string.Join(", ", _safeShrooms)}.");
        }

        // Which effect a mushroom rolls lives on its Action_RandomMushroomEffect; a bad one rules it out.
        private static bool BadShroom(Item seed)
        {
            var roll = seed.GetComponentInChildren<Action_RandomMushroomEffect>(true);
            var bank = MushroomManager.instance;
            // Without a roll component or a loaded effect bank, a mushroom is not ruled out here.
            if (roll == null || bank == null || bank.mushroomEffects == null || bank.mushroomEffects.Length == 0) return false;
            // The type index wraps around the bank's length, so an index past the end still picks
            // an entry.
            int index = bank.mushroomEffects[roll.mushroomTypeIndex % bank.mushroomEffects.Length];
            return Array.IndexOf(Action_RandomMushroomEffect.BadEffects, index) >= 0;
        }

        // Poison through any of the game's actions: poison over time, a poison status, or a poison
        // affliction.
        private static bool Toxic(Item seed)
        {
            foreach (var dot in seed.GetComponentsInChildren<Action_InflictPoison>(true))
                if (dot.poisonPerSecond > 0f && dot.inflictionTime > 0f) return true;
            foreach (var status in seed.GetComponentsInChildren<Action_ModifyStatus>(true))
                if (status.statusType == CharacterAfflictions.STATUSTYPE.Poison && status.changeAmount > 0f) return true;
            foreach (var apply in seed.GetComponentsInChildren<Action_ApplyAffliction>(true))
                if (apply.affliction is Affliction_PoisonOverTime || (apply.extraAfflictions != null
                    && Array.Exists(apply.extraAfflictions, extra => extra is Affliction_PoisonOverTime))) return true;
            return false;
        }

        private sealed class Plot
        {
            internal int Want;
            internal int Had;
            internal float Next;
        }
    }

    // A grown yuzu is credited when its item is taken, and never a second time: the set forgets it
    // as it is counted.
    [HarmonyPatch(typeof(Item), nameof(Item.Interact))]
    internal static class FinalAscentHarvestYuzuPick
    {
        /// <summary>
        /// Runs after Interact, so Picked sees the item already taken and inactive.
        /// </summary>
        private static void Postfix(Item __instance, Character interactor)
            => FinalAscentHarvestMoon.Picked(__instance, interactor);
    }
}
