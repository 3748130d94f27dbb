using System.Collections;
using System.Collections.Generic;
using System.Text;
using HarmonyLib;
using Photon.Pun;
using Photon.Realtime;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace TrueFinalAscent
{
    // Bomb shrooms outside: the three shrooms that blow on walking into them. Instead of the
    // fog pouring down, shrooms spring up everywhere around the climbers – people have to
    // keep an eye out 360 degrees or blunder into one.
    internal static class FinalAscentShroomBombs
    {
        private const string Tag = "[FinalAscent]";

        // Planted shrooms: how many, how often one is tried, the safety radius around a player,
        // how far out at most, and how close shrooms are allowed to stand.
        internal const int Many = 80;

        private const int ManyRelaxed = 60;

        private const int ManyExtreme = 120;

        private const int ManyImpossible = 160;

        private const string Key = "poison";

        // Players need real room around them.
        internal const float Nearest = 20f;

        // Anywhere around the climbers up to this distance counts.
        internal const float Furthest = 65f;

        private const int TriesEach = 40;

        private const float Feelers = 10f;

        private const float Apart = 1f;

        // The bulb stands on the found ground; bulbs must not overlap.
        private const float BulbUp = 0.45f;

        private const float BulbSize = 0.3f;

        // Free room a shroom needs above its seat.
        private const float Clear = 1.2f;

        // Small lift of the planted shroom above the found ground.
        private const float Rise = 0.1f;

        // Floats per shroom in a bundle: position and rotation.
        private const int Slots = 7;

        // The game's object names of the three bomb shroom kinds.
        private static readonly string[] Kinds = {
            "Jungle_SporeMushroomExplo",
            "Jungle_SporeMushroom",
            "Forest_SporeFungus",
        };

        private static readonly string[] KindNames = { "Knall", "Gift", "Sporen" };

        // The seeds, captured once and parked.
        private static readonly GameObject[] _seeds = new GameObject[Kinds.Length];

        // How often a shroom is looked for (only while missing, and only a few times).
        private const float LookEvery = 8f;

        private const int MostLooks = 10;

        private static int _looks;

        private static int _lookScene;

        // Work per frame: seat tries while scattering, plants while sowing.
        private const int TriesPerFrame = 300;

        private const int PerFrame = 25;

        private static int _budgetFrame = -1;

        private static int _budgetLeft;

        // Every sown shroom, also by id. 7 floats per shroom.
        private static readonly List<Bomb> _bombs = new List<Bomb>();

        private static readonly Dictionary<int, Bomb> _bombIds = new Dictionary<int, Bomb>();
        private static readonly Queue<GameObject> _rotting = new Queue<GameObject>();

        // At most this many unburst shrooms stay; the oldest far ones beyond it are cleared.
        internal const int MostBombs = 300;

        private static readonly List<int> _doomed = new List<int>();

        // Bodies destroyed per frame from the rot queue.
        private const int RotPerFrame = 25;

        // Pops that beat the scatter bundle are remembered briefly, so a late bundle can
        // never bring the burst shroom back.
        private const float EarlyPopKeep = 30f;
        private static readonly Dictionary<int, float> _earlyPops = new Dictionary<int, float>();
        private static readonly List<int> _expired = new List<int>();

        // Stage already reported as left.
        private static int _toldStage = -1;

        private static Transform _attic;

        private static float _nextLook;

        private static bool _told;

        internal static int ManyNow()
        {
            // A harmless poison setting plants nothing, even when a count is set.
            if (FinalAscentWeatherApi.Harmless(Key))
                return 0;

            if (FinalAscentWeatherApi.Has(Key, "mushrooms"))
                return Mathf.Max(0, FinalAscentWeatherApi.I(Key, "mushrooms", Many));

            switch (FinalAscentWeatherApi.Level(Key))
            {
                case ApoLevel.Relaxed:
                    return ManyRelaxed;

                case ApoLevel.Extreme:
                    return ManyExtreme;

                case ApoLevel.Impossible:
                    return ManyImpossible;

                default:
                    return Many;
            }
        }

        // Whether the object is one of the bomb shroom kinds (by name prefix).
        internal static bool IsShroom(GameObject one)
        {
            // Unity's overloaded null check also catches destroyed objects, so they count as no
            // shroom.
            string name = one != null ? one.name : null;

            if (name == null)
                return false;

            foreach (string kind in Kinds)
                if (name.StartsWith(kind, System.StringComparison.Ordinal))
                    return true;

            return false;
        }

        // Find a shroom in the map.
        internal static void Watch()
        {
            Look();
        }

        // Spray the shrooms around the climbers: only the master scatters, the spots go
        // out to every client as one bundle.
        internal static void Scatter()
        {
            // Looks for seeds on every client, so each one can plant the bundles it receives.
            Look();

            if (!PhotonNetwork.IsMasterClient)
                return;

            if (ManyNow() <= 0)
            {
                Plugin.Log.LogInfo("[FinalAscent] Poison Fog dispersing: no bomb shrooms planned - nothing grows.");
                return;
            }

            List<Character> upright = Living();

            // With no living climbers there is no ring to scatter into.
            if (upright.Count == 0)
                return;

            var have = new List<byte>(Kinds.Length);

            // Only kinds that already have a seed are chosen; the byte index is the kind sent over
            // the network.
            for (var i = 0; i < Kinds.Length; i++)
                if (_seeds[i] != null)
                    have.Add((byte)i);

            if (have.Count == 0)
            {
                Plugin.Log.LogWarning("[FinalAscent] Poison Fog dispersing: not a single shroom template found - nothing grows.");
                return;
            }

            // Crafting one cluster (80 x 40 ground checks) in a single frame is a hitch in
            // itself: from frame to frame, a small piece of work, and the ids are only
            // handed out with the finished bundle anyway.
            var maker = new GameObject("FA_ShroomScatter").AddComponent<Scatterer>();
            maker.Begin(upright, have);
            // The first slice runs right away, inside this same frame.
            maker.Step();
        }

        // One random spot in the climbers' ring: a short line check in a random direction
        // from a random point between near and far. Returns false when it hit nothing.
        private static bool Feel(Vector3 middle, float near, float far, out RaycastHit hit)
        {
            // The start point lies on a sphere shell between near and far around a climber, not
            // only on flat ground.
            Vector3 over = middle + Random.onUnitSphere * Random.Range(near, far);

            // A ray at most Feelers long in a random direction; a start inside rock or in open air
            // simply misses and costs one try.
            hit = HelperFunctions.LineCheck(over, over + Random.onUnitSphere * Feelers,
                HelperFunctions.LayerType.TerrainMap, 0f, QueryTriggerInteraction.Ignore);

            return hit.transform != null;
        }

        // A spot outdoors in the climbers' ring, or false.
        private static bool Seat(List<Vector3> all, List<Vector3> placed, out Vector3 where, out Quaternion turn)
        {
            where = Vector3.zero;
            turn = Quaternion.identity;

            RaycastHit hit;

            // A random climber is the centre, so a group spread out still gets shrooms around each
            // member.
            if (!Feel(all[Random.Range(0, all.Count)], Nearest, Furthest, out hit))
                return false;

            // Room enough above the seat, and the bulb not inside the ground.
            if (!Free(hit.point, hit.normal, Clear) || Buried(hit.point, hit.normal))
                return false;

            // Every climber must be at least Nearest away, not only the one used as centre, and
            // the seat must keep Apart from the shrooms already placed.
            if (Crowded(hit.point, all) || Cramped(hit.point, placed))
                return false;

            where = hit.point;
            turn = Upright(hit.normal);

            return true;
        }

        // Indoors (airport): a ray in a random direction from a random point around a
        // climber, against terrain and default geometry.
        private static bool SeatIndoor(List<Vector3> all, List<Vector3> placed, out Vector3 where, out Quaternion turn)
        {
            where = Vector3.zero;
            turn = Quaternion.identity;

            int lay = HelperFunctions.terrainMapMask | HelperFunctions.DefaultMask;
            Vector3 over = all[Random.Range(0, all.Count)];

            RaycastHit hit;

            // Unlike Seat, this also hits default-layer geometry, so floors and furniture indoors
            // count as ground.
            if (!Physics.Raycast(over + Random.onUnitSphere * Random.Range(Nearest, Furthest), Random.onUnitSphere,
                out hit, Feelers, lay, QueryTriggerInteraction.Ignore))
                return false;

            // A wall between climber and seat: not reachable ground.
            if (Physics.Linecast(over, hit.point + hit.normal * BulbSize, lay, QueryTriggerInteraction.Ignore))
                return false;

            RaycastHit around;

            // Looks down from Clear above the seat; a hit more than Clear - BulbSize (0.9) above
            // the ground means there is no headroom.
            if (Physics.Linecast(hit.point + hit.normal * Clear, hit.point, out around, lay,
                    QueryTriggerInteraction.Ignore) &&
                around.distance <= Clear - BulbSize)
                return false;

            // The bulb must not overlap any geometry.
            if (Physics.CheckSphere(hit.point + hit.normal * 0.55f, BulbSize, lay, QueryTriggerInteraction.Ignore))
                return false;

            if (Crowded(hit.point, all) || Cramped(hit.point, placed))
                return false;

            where = hit.point;
            turn = Upright(hit.normal);

            return true;
        }

        // The bulb would sink into the ground.
        private static bool Buried(Vector3 face, Vector3 up)
        {
            // Terrain only; with the same 0.55 offset as the indoor check.
            return Physics.CheckSphere(face + up * 0.55f, BulbSize, HelperFunctions.terrainMapMask);
        }

        private static bool Cramped(Vector3 where, List<Vector3> placed)
        {
            for (var i = 0; i < placed.Count; i++)
                if ((placed[i] - where).sqrMagnitude < Apart * Apart)
                    return true;

            return false;
        }

        private static bool Free(Vector3 face, Vector3 up, float much)
        {
            RaycastHit hit = HelperFunctions.LineCheck(face + up * much, face,
                HelperFunctions.LayerType.TerrainMap, 0f, QueryTriggerInteraction.Ignore);

            // A hit at a distance of 0.9 or less from the top, Clear 1.2 minus BulbSize 0.3, is
            // terrain too close above the seat.
            return hit.transform == null || hit.distance > much - BulbSize;
        }

        // Stands the shroom along the ground normal with a random yaw.
        private static Quaternion Upright(Vector3 normal)
        {
            for (var i = 0; i < 8; i++)
            {
                Vector3 leaning = Random.onUnitSphere;

                // Flattened, so the yaw is random about the vertical axis before it is projected
                // onto the slope.
                leaning.y = 0f;

                // A random horizontal direction projected onto the ground plane.
                Vector3 stem = Vector3.Cross(normal, Vector3.Cross(normal, leaning));

                // A direction close to the normal, or a zero flattened vector, projects to almost
                // nothing; up to 8 draws are tried before falling back to no yaw.
                if (stem.sqrMagnitude > 0.0001f)
                    return Quaternion.LookRotation(stem, normal);
            }

            return Quaternion.FromToRotation(Vector3.up, normal);
        }

        private static bool Crowded(Vector3 where, List<Vector3> all)
        {
            for (var i = 0; i < all.Count; i++)
                if (Vector3.Distance(all[i], where) < Nearest)
                    return true;

            return false;
        }

        private static List<Character> Living()
        {
            List<Character> all = PlayerHandler.GetAllPlayerCharacters();
            var upright = new List<Character>();

            for (var i = 0; i < all.Count; i++)
            {
                Character one = all[i];

                // Unity's null check drops destroyed characters as well; the dead are left out as
                // scatter centres.
                if (one != null && one.data != null && !one.data.dead)
                    upright.Add(one);
            }

            return upright;
        }

        // Plants a batch received from the master - every client the same spots and kinds.
        internal static void Sow(float[] spots, byte[] kinds, int first, int stage)
        {
            // Each shroom needs 7 floats; a short or empty bundle is dropped whole, never planted
            // in part.
            if (spots == null || kinds == null || kinds.Length == 0 || spots.Length < kinds.Length * 7)
                return;

            // Ids already known are skipped, so a re-sent bundle never plants a shroom twice.
            var fresh = new List<float>(spots.Length);
            var freshKinds = new List<byte>(kinds.Length);
            var batch = new List<Bomb>(kinds.Length);
            bool api = FinalAscentWeatherApi.Owns(Key);

            for (var i = 0; i < kinds.Length; i++)
            {
                // Ids run on from first, so the i-th kind's id is first + i on every client.
                int id = first + i;

                if (_bombIds.ContainsKey(id))
                    continue;

                float pop;

                // Popped early already (and still remembered): never even planted.
                if (_earlyPops.TryGetValue(id, out pop) && Time.unscaledTime - pop <= EarlyPopKeep)
                    continue;

                int at = i * 7;

                var source = new float[7];

                // Each entry keeps its own 7 floats, so CatchUp can resend it alone later.
                System.Array.Copy(spots, at, source, 0, 7);

                var entry = new Bomb
                {
                    Id = id,
                    Stage = stage,
                    Where = new Vector3(spots[at], spots[at + 1], spots[at + 2]),
                    Kind = kinds[i],
                    Spot = source,
                    Api = api
                };

                batch.Add(entry);
                fresh.AddRange(source);
                freshKinds.Add(kinds[i]);
                // Registered before it is planted, so pops and uproots that arrive while it is
                // queued find it.
                _bombs.Add(entry);
                _bombIds[entry.Id] = entry;
            }

            if (batch.Count == 0)
                return;

            // Only the fresh entries go on, so index i in spots, kinds and entries stays the same
            // shroom.
            spots = fresh.ToArray();
            kinds = freshKinds.ToArray();

            Bomb[] entries = batch.ToArray();

            // Wakes the reaper so the new shrooms are looked after.
            FinalAscentShroomReaper.Wake();

            // The holder starts inactive; the planter switches it on once everything is planted.
            var holder = new GameObject("FA_ShroomBombs");
            // Inactive while filling, so planted copies run no Awake or trigger until the whole
            // batch is in.
            holder.SetActive(false);

            new GameObject("FA_ShroomPlanter").AddComponent<Planter>().Begin(holder, spots, kinds, entries);
        }

        // Late joiners get the living shrooms straight away. Returns how many.
        internal static int CatchUp(PhotonView via, Photon.Realtime.Player to)
        {
            var count = 0;

            // A late joiner gets one call per shroom with a one-element kind array; its Sow skips
            // ids it already has.
            for (var i = 0; i < _bombs.Count; i++)
            {
                Bomb one = _bombs[i];

                if (one.Gone || one.Spent || one.Spot == null)
                    continue;

                // Planted, but its body is gone already.
                if (one.Planted && one.Body == null)
                    continue;

                via.RPC("RPC_FinalAscentBombs", to,
                    one.Spot, new[] { one.Kind }, one.Id, one.Stage);

                count++;
            }

            return count;
        }

        private static bool TakeOne()
        {
            // The budget resets on the first call in each new frame and is shared by every Planter
            // running at once.
            if (Time.frameCount != _budgetFrame)
            {
                _budgetFrame = Time.frameCount;
                _budgetLeft = PerFrame;
            }

            if (_budgetLeft <= 0)
                return false;

            _budgetLeft--;

            return true;
        }

        // A copy of the seed: the run-settings component is removed, the game's own wick
        // trigger is switched off and a fuse of ours takes over.
        private static bool Plant(GameObject seed, Transform holder, Vector3 where, Quaternion turn, Bomb entry)
        {
            // Instantiated under the holder with local coordinates kept; the world pose is set
            // right after.
            GameObject body = Object.Instantiate(seed, holder, false);

            if (body == null)
                return false;

            body.name = seed.name;
            // Lifted Rise along the shroom's own up axis, which follows the ground normal.
            body.transform.SetPositionAndRotation(where + turn * Vector3.up * Rise, turn);

            // Without this removal the copy could turn itself off by run settings.
            var flags = body.GetComponent<DisableBasedOnRunSettings>();

            if (flags != null)
                Object.Destroy(flags);

            LODGroup[] lods = body.GetComponentsInChildren<LODGroup>(true);

            for (var i = 0; i < lods.Length; i++)
                if (lods[i] != null)
                    lods[i].RecalculateBounds();

            var wick = body.GetComponent<TriggerEvent>();

            if (wick == null)
            {
                // Without a wick no fuse can be hooked up; the copy is thrown away and the caller
                // counts it as lost.
                Object.Destroy(body);
                return false;
            }

            // The game's own trigger is kept as the wick but switched off; the Harmony prefix then
            // blocks its trigger enter.
            wick.enabled = false;

            // The id travels in a component of its own.
            FinalAscentBombFuse fuse = body.AddComponent<FinalAscentBombFuse>();
            fuse.Wick = wick;
            fuse.Api = entry.Api;
            fuse.Id = entry.Id;

            entry.Body = body;
            entry.Fuse = fuse;
            entry.Planted = true;

            return true;
        }

        // Shrooms of a left stage with nobody near are cleared; beyond the cap, the oldest
        // far unburst ones go as well. Near the climbers the shrooms stay.
        internal static void Reap(int stage, List<Vector3> people)
        {
            _doomed.Clear();

            var batch = 0;
            var bursting = 0;

            for (var i = 0; i < _bombs.Count; i++)
            {
                Bomb one = _bombs[i];

                // Picked is reset for every entry on each pass, so one entry is never doomed twice
                // in a single Reap.
                one.Picked = false;

                if (one.Gone)
                    continue;

                // Vanished together with their body: just stop counting them.
                if (one.Planted && one.Body == null)
                    continue;

                // Cleared only when its stage is left and it is far from every climber.
                if (FinalAscentShroomReaper.Left(one.Stage, stage) && FinalAscentShroomReaper.Far(one.Where, people))
                {
                    one.Picked = true;
                    _doomed.Add(one.Id);
                    batch++;
                    continue;
                }

                // Fired shrooms no longer count toward the cap.
                if (!one.Spent)
                    bursting++;
            }

            // Cap exceeded: clear far ones, oldest first (insertion order), until the
            // count of bodies still standing complies - shrooms already blown do not count.
            int excess = bursting - MostBombs;
            var clamp = 0;

            // The list keeps insertion order, so the front holds the oldest; shrooms near climbers
            // are never clamped even if the cap stays exceeded.
            for (var i = 0; i < _bombs.Count && excess > 0; i++)
            {
                Bomb one = _bombs[i];

                if (one.Picked || one.Gone || one.Spent || one.Planted && one.Body == null)
                    continue;

                if (!FinalAscentShroomReaper.Far(one.Where, people))
                    continue;

                one.Picked = true;
                _doomed.Add(one.Id);
                excess--;
                clamp++;
            }

            if (_doomed.Count == 0)
                return;

            if (clamp > 0)
                Plugin.Log.LogInfo($"{Tag} Bomb shrooms: cap of {MostBombs} exceeded - the {clamp} " +
                                   $"oldest unburst ones are being cleared.");

            // Logged once for each stage.
            if (batch > 0 && _toldStage != stage)
            {
                _toldStage = stage;
                Plugin.Log.LogInfo("[FinalAscent] Bomb shrooms: stage left - those of the old stage will be " +
                                   "cleared once nobody is closer than 40 m.");
            }

            var ids = _doomed.ToArray();

            // Cluster-wide; applied locally when there is no network.
            if (!FinalAscentShroomReaper.Broadcast("RPC_FinalAscentBombsGone", ids))
                Uproot(ids);
        }

        // Removes the given shrooms without bursting; their bodies rot away over the next frames.
        internal static void Uproot(int[] ids)
        {
            if (ids == null)
                return;

            for (var i = 0; i < ids.Length; i++)
            {
                Bomb one;

                if (!_bombIds.TryGetValue(ids[i], out one) || one.Gone)
                    continue;

                // Marked gone at once; the body goes onto the rot queue so destruction is spread
                // over frames instead of all at once.
                one.Gone = true;

                if (one.Body != null)
                    _rotting.Enqueue(one.Body);

                one.Body = null;
                one.Fuse = null;
            }
        }

        // A local pop is passed on to the other clients.
        internal static void Told(int id)
        {
            Character me = Character.localCharacter;

            if (me != null && me.refs != null && me.refs.view != null && PhotonNetwork.InRoom)
                me.refs.view.RPC("RPC_FinalAscentBombPop", RpcTarget.Others, id);
        }

        // A pop by id; unknown ids are remembered for a while.
        internal static void Burst(int id)
        {
            Bomb one;

            if (!_bombIds.TryGetValue(id, out one))
            {
                // Remembers a pop for an id not known yet; Sow checks this before planting.
                _earlyPops[id] = Time.unscaledTime;
                return;
            }

            if (one.Gone)
                return;

            // A planted shroom bursts through its fuse.
            if (one.Fuse != null)
            {
                one.Fuse.Burst();
                return;
            }

            // A queued, unplanted one is just marked gone, so the Planter skips it.
            if (!one.Planted)
                one.Gone = true;
        }

        internal static void Rot()
        {
            // At most RotPerFrame destroys per call; the rest waits for later calls.
            for (var i = 0; i < RotPerFrame && _rotting.Count > 0; i++)
            {
                GameObject body = _rotting.Dequeue();

                if (body != null)
                    Object.Destroy(body);
            }
        }

        // Drops finished shrooms and expired early pops.
        internal static void Prune()
        {
            var keep = 0;

            for (var i = 0; i < _bombs.Count; i++)
            {
                Bomb one = _bombs[i];

                // Ids of finished entries are removed from the map too, so a late resend of that
                // id would be planted again.
                if (one.Gone || one.Planted && one.Body == null)
                    _bombIds.Remove(one.Id);
                else
                    _bombs[keep++] = one;
            }

            if (keep < _bombs.Count)
                _bombs.RemoveRange(keep, _bombs.Count - keep);

            if (_earlyPops.Count == 0)
                return;

            _expired.Clear();

            // Collected first and removed after, since a Dictionary must not change while it is
            // being enumerated.
            foreach (KeyValuePair<int, float> pop in _earlyPops)
                if (Time.unscaledTime - pop.Value > EarlyPopKeep)
                    _expired.Add(pop.Key);

            for (var i = 0; i < _expired.Count; i++)
                _earlyPops.Remove(_expired[i]);
        }

        private static Transform Attic()
        {
            if (_attic == null)
            {
                // Inactive: none of these objects runs an Awake on its own.
                var parked = new GameObject("FA_ShroomSeeds");
                parked.SetActive(false);
                // Survives scene loads, so seeds found once stay usable on later maps.
                Object.DontDestroyOnLoad(parked);
                _attic = parked.transform;
            }

            return _attic;
        }

        // Searches every few seconds, at most MostLooks times per scene, until every kind
        // has a seed.
        private static void Look()
        {
            // A new scene resets the look count and the warning.
            var scene = (int)SceneManager.GetActiveScene().handle;

            if (scene != _lookScene)
            {
                _lookScene = scene;
                _looks = 0;
                _told = false;
            }

            // Stops once every kind has a seed, after MostLooks tries, or until LookEvery seconds
            // have passed.
            if (Complete() || _looks >= MostLooks || Time.unscaledTime < _nextLook)
                return;

            _nextLook = Time.unscaledTime + LookEvery;
            _looks++;

            var bests = new GameObject[Kinds.Length];
            var inScene = new bool[Kinds.Length];

            // Inactive ones included; an object outside any valid scene beats one in a scene.
            foreach (TriggerEvent one in Resources.FindObjectsOfTypeAll<TriggerEvent>())
            {
                if (one == null || one.gameObject == null)
                    continue;

                GameObject go = one.gameObject;

                for (var i = 0; i < Kinds.Length; i++)
                {
                    // An exact name match, unlike the prefix in IsShroom, so renamed copies are
                    // not taken as seeds.
                    if (_seeds[i] != null || go.name != Kinds[i] || !Whole(go))
                        continue;

                    bool scened = go.scene.IsValid();

                    // The first match is kept; it is replaced only when a sceneless one follows an
                    // in-scene one.
                    if (bests[i] == null || inScene[i] && !scened)
                    {
                        bests[i] = go;
                        inScene[i] = scened;
                    }
                }
            }

            for (var i = 0; i < Kinds.Length; i++)
                if (bests[i] != null)
                    _seeds[i] = Keep(bests[i]);

            if (_looks >= MostLooks && !Complete() && !_told)
            {
                _told = true;

                var named = new StringBuilder();

                for (var i = 0; i < Kinds.Length; i++)
                    named.Append(i > 0 ? ", " : "").Append(KindNames[i]).Append(": ")
                        .Append(_seeds[i] != null ? "da" : "fehlt");

                Plugin.Log.LogWarning($"{Tag} Bomb shrooms: {named} - search stopped. What is missing " +
                                      "will not grow on this map.");
            }
        }

        // A usable seed: active, with a spawner, and every child active.
        private static bool Whole(GameObject go)
        {
            if (!go.activeSelf || go.GetComponent<SpawnGameObject>() == null)
                return false;

            for (var i = 0; i < go.transform.childCount; i++)
                if (!go.transform.GetChild(i).gameObject.activeSelf)
                    return false;

            return true;
        }

        // Parks a copy of the found shroom under the inactive attic.
        private static GameObject Keep(GameObject found)
        {
            // Copied under the inactive attic, so the copy wakes no scripts.
            GameObject keeper = Object.Instantiate(found, Attic(), false);
            keeper.name = found.name;

            return keeper;
        }

        private static bool Complete()
        {
            for (var i = 0; i < _seeds.Length; i++)
                if (_seeds[i] == null)
                    return false;

            return true;
        }

        // Planted in batches of at most PerFrame a frame; the holder is switched on at the end.
        private sealed class Planter : MonoBehaviour
        {
            private GameObject _holder;
            private float[] _spots;
            private byte[] _kinds;
            private Bomb[] _batch;
            private int _at;
            private int _lost;

            internal void Begin(GameObject holder, float[] spots, byte[] kinds, Bomb[] batch)
            {
                _holder = holder;
                _spots = spots;
                _kinds = kinds;
                _batch = batch;
            }

            private void Update()
            {
                if (_holder == null)
                {
                    Destroy(gameObject);
                    return;
                }

                // Entries marked gone are skipped without using budget; every real plant takes one
                // from the frame's budget.
                while (_at < _kinds.Length)
                {
                    Bomb bomb = _batch[_at];

                    // Gone while queued: not even planted.
                    if (bomb.Gone)
                    {
                        _at++;
                        continue;
                    }

                    if (!TakeOne())
                        break;

                    var kind = _kinds[_at];
                    // A kind index without a seed here, for example a kind this client never
                    // found, is counted as lost and marked gone.
                    GameObject seed = kind < _seeds.Length ? _seeds[kind] : null;

                    var base3 = _at * 7;
                    var position = new Vector3(_spots[base3], _spots[base3 + 1], _spots[base3 + 2]);
                    var rotation = new Quaternion(_spots[base3 + 3], _spots[base3 + 4], _spots[base3 + 5], _spots[base3 + 6]);

                    if (seed == null || !Plant(seed, _holder.transform, position, rotation, bomb))
                    {
                        _lost++;
                        bomb.Gone = true;
                    }

                    _at++;
                }

                if (_at < _kinds.Length)
                    return;

                // Switched on only after the last entry, so the whole batch turns on at the same
                // moment.
                _holder.SetActive(true);

                if (_lost > 0)
                    Plugin.Log.LogWarning($"{Tag} Poison Fog: {_lost} of {_kinds.Length} shrooms " +
                                          $"could not be planted.");

                Destroy(gameObject);
            }

            // Destroyed mid-way (scene change): the unprocessed rest of the batch counts as gone.
            private void OnDestroy()
            {
                // Begin was never called; there is nothing to mark.
                if (_batch == null)
                    return;

                // Entries not yet reached are marked gone, so the lists do not keep unplanted
                // ghosts.
                for (var i = _at; i < _batch.Length; i++)
                    _batch[i].Gone = true;
            }
        }

        private sealed class Scatterer : MonoBehaviour
        {
            // A cluster is up to 80 x 40 ground checks: far too much to craft in a single
            // frame, so each frame does a little work and remembers where it stopped.
            private readonly List<Vector3> _people = new List<Vector3>();

            private List<byte> _have;
            private int _many;
            private int _tries;
            private int _tried;
            private int _stage;
            private List<float> _spots;
            private List<byte> _kinds;
            private List<Vector3> _placed;
            private Random.State _dice;
            private bool _done;

            // At the airport the indoor seat search is used.
            private bool _indoor;

            internal void Begin(List<Character> upright, List<byte> have)
            {
                for (var i = 0; i < upright.Count; i++)
                    _people.Add(upright[i].Center);

                _have = have;
                _many = ManyNow();
                _tries = _many * TriesEach;
                _spots = new List<float>(_many * 7);
                _kinds = new List<byte>(_many);
                _placed = new List<Vector3>(_many);
                _stage = FinalAscentShroomReaper.StageKey();
                _indoor = FinalAscentPlace.AtAirport();

                // Per-cluster randomness of its own, kept apart from the global state between frames.
                _dice = Random.state;
            }

            private void Update()
            {
                Step();
            }

            // The Update above, also callable directly: the Scatter() kickoff does the
            // first batch within the same frame.
            internal void Step()
            {
                if (_done)
                    return;

                // The master role can change mid-scatter; a client that is no longer master drops
                // its half-done cluster.
                if (!PhotonNetwork.IsMasterClient)
                {
                    _done = true;
                    Destroy(gameObject);
                    return;
                }

                // Swapping Unity's global state keeps the game's own random use apart from this
                // cluster's draws.
                Random.State keep = Random.state;
                Random.state = _dice;

                try
                {
                    // At most TriesPerFrame seat tries per frame; the overall cap is Many x
                    // TriesEach, e.g. 80 x 40 = 3200 tries, about 11 frames.
                    int to = Mathf.Min(_tried + TriesPerFrame, _tries);

                    while (_kinds.Count < _many && _tried < to)
                    {
                        _tried++;

                        Vector3 where;
                        Quaternion turned;

                        if (_indoor ? SeatIndoor(_people, _placed, out where, out turned)
                                    : Seat(_people, _placed, out where, out turned))
                        {
                            _placed.Add(where);
                            _spots.Add(where.x);
                            _spots.Add(where.y);
                            _spots.Add(where.z);
                            _spots.Add(turned.x);
                            _spots.Add(turned.y);
                            _spots.Add(turned.z);
                            _spots.Add(turned.w);
                            _kinds.Add(_have[Random.Range(0, _have.Count)]);
                        }
                    }
                }
                finally
                {
                    // Restored in finally, so an exception cannot leave the game on the cluster's
                    // random state.
                    _dice = Random.state;
                    Random.state = keep;
                }

                // Done when enough shrooms are found or the tries are used up; a short result
                // still gets sent.
                if (_kinds.Count < _many && _tried < _tries)
                    return;

                _done = true;
                // Destroy only takes effect at the end of the frame, so Finish still runs.
                Destroy(gameObject);
                Finish();
            }

            private void Finish()
            {
                if (_kinds.Count == 0)
                {
                    Plugin.Log.LogWarning("[FinalAscent] Poison Fog dispersing: not a single spot found - " +
                                          "no ground in the ring?");
                    return;
                }

                Plugin.Log.LogInfo($"{Tag} Poison Fog dispersing: {_kinds.Count} of {_many} bomb shrooms planted " +
                                   $"({_tried} attempts, level " +
                                   $"{FinalAscentWeatherApi.Level(FinalAscentShroomBombs.Key)}).");

                var spots = _spots.ToArray();
                var kinds = _kinds.ToArray();
                // The reaper hands out a consecutive block of kinds.Length ids that starts at
                // first.
                var first = FinalAscentShroomReaper.Ids(kinds.Length);

                if (!FinalAscentShroomReaper.Broadcast("RPC_FinalAscentBombs", spots, kinds, first, _stage))
                    FinalAscentShroomBombs.Sow(spots, kinds, first, _stage);
            }
        }

        // One sown shroom, known by id.
        private sealed class Bomb
        {
            internal int Id;
            internal int Stage;
            internal Vector3 Where;
            internal byte Kind;
            internal float[] Spot;
            internal bool Api;
            internal GameObject Body;
            internal FinalAscentBombFuse Fuse;
            internal bool Planted;
            internal bool Gone;
            internal bool Picked;

            internal bool Spent
            {
                // Spent only once a fuse exists; an unplanted shroom never counts as spent.
                get { return Fuse != null && Fuse.Spent; }
            }
        }
    }

    // Disabled wicks never fire; bomb shroom wicks ignore tiny climbers.
    [HarmonyPatch(typeof(TriggerEvent), "OnTriggerEnter")]
    internal static class FinalAscentBombWickQuiet
    {
        private static bool Prefix(TriggerEvent __instance, Collider other)
        {
            // Returning false skips the original, so a disabled wick, such as every planted
            // shroom's, never fires from the trigger.
            if (!__instance.enabled)
                return false;

            // Runs as usual for other colliders, other objects and non-characters; only a tiny
            // character skips a bomb shroom's wick.
            return other == null ||
                   !FinalAscentShroomBombs.IsShroom(__instance.gameObject) ||
                   !CharacterRagdoll.TryGetCharacterFromCollider(other, out Character character) ||
                   !FinalAscentSizeWorld.Tiny(character);
        }
    }
}
