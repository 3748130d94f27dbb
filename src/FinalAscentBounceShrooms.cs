/*
 * Plants bounce shroom copies on the ground around the players and later takes them away again. On
 * the master, Sprout draws a kind, a turn and a size, measures the plant's outline and the boxes
 * it must avoid, and stores all of this in a Hunt. Step advances that hunt by up to 16 random
 * spots per call and 96 in all, and it must be called again while Busy is true. A spot that passes
 * Ground's raycast and overlap tests goes out through FinalAscentShroomReaper.Broadcast, and each
 * client's Plant then clones a template from Seeds, or parks the request in _pending for Flush
 * when it cannot sprout yet. Reap picks which shrooms go, Uproot withers them and Prune drops
 * their records; all of this static state is thrown away by SceneReset when the active scene's
 * handle changes.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Text;
using HarmonyLib;
using Photon.Pun;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace TrueFinalAscent
{
    // ONE PLANT AT A TIME. The master client hunts the ground around the
    // travelling players for a free, flat spot and names it to everybody;
    // every client then sprouts the same bounce shroom there. Never on a spot
    // another one already stands near, and never on a player's head. The
    // shrooms of a stage that was left, and the oldest ones over the cap,
    // shrink away again once nobody is close to them.
    internal static partial class FinalAscentBounceShrooms
    {
        /// <summary>
        /// Fallback templates found by LookInMemory, sorted by name. The index into whichever list
        /// Seeds returns is the Kind byte that every client receives, so all machines must build
        /// the same list in the same order.
        /// </summary>
        private static readonly List<GameObject> _seeds = new List<GameObject>();

        // Plants that arrived before their seeds were ready, or while a guest
        // had only just arrived; they are flushed a few per frame.
        private static readonly List<Sprouting> _pending = new List<Sprouting>();
        /// <summary>
        /// Every shroom planted on this client, in planting order. Reap takes earlier entries as
        /// older when trimming over the cap, so Prune must keep this order when it compacts the
        /// list.
        /// </summary>
        private static readonly List<Standing> _standing = new List<Standing>();
        /// <summary>
        /// The same records keyed by id. Plant uses it to refuse a duplicate id, and Uproot uses it
        /// to find what to wither.
        /// </summary>
        private static readonly Dictionary<int, Standing> _standingIds = new Dictionary<int, Standing>();
        /// <summary>
        /// Scratch list of the ids that one Reap pass picks; it is cleared at the start of each
        /// pass.
        /// </summary>
        private static readonly List<int> _doomed = new List<int>();
        /// <summary>
        /// The stage whose "stage left" note was already logged; -1 means none has been logged yet.
        /// </summary>
        private static int _toldStage = -1;

        /// <summary>
        /// Scratch list that Keepers clears and refills on each call. A Hunt keeps a reference to
        /// this same list, so a later call to Keepers rewrites what a running hunt checks against.
        /// </summary>
        private static readonly List<Bounds> _kept = new List<Bounds>();
        /// <summary>
        /// Measured bounds of still objects (cases and campfires), keyed by instance id so each is
        /// measured once. SceneReset clears it.
        /// </summary>
        private static readonly Dictionary<int, Bounds> _boxes = new Dictionary<int, Bounds>();
        /// <summary>
        /// Shared result buffer for the overlap queries; a query sees at most 32 colliders.
        /// </summary>
        private static readonly Collider[] _near = new Collider[32];
        /// <summary>
        /// Added to the downward raycast mask so that water ends the search for ground instead of
        /// being passed through.
        /// </summary>
        private static readonly int WaterMask = LayerMask.GetMask("Water");
        /// <summary>
        /// Supply cases known for the current stage. _caseSet holds the same entries so each case
        /// is listed only once.
        /// </summary>
        private static readonly List<Luggage> _cases = new List<Luggage>();
        /// <summary>
        /// The stage _cases was built for; int.MinValue forces a rebuild on the next Keepers call.
        /// </summary>
        private static int _casesStage = int.MinValue;
        /// <summary>
        /// Null when the field cannot be found; Fires then returns null and Keepers searches the
        /// scene for campfires instead.
        /// </summary>
        private static readonly FieldInfo FiresField = AccessTools.Field(typeof(Campfire), "ALL_CAMPFIRES");
        /// <summary>
        /// Campfires found by a scene search, used only while Fires() gives no list.
        /// </summary>
        private static readonly List<Campfire> _firesFound = new List<Campfire>();

        /// <summary>
        /// Reused buffer for BoxOf's renderer lookups; it is cleared after each use.
        /// </summary>
        private static readonly List<MeshRenderer> _meshes = new List<MeshRenderer>();
        private static readonly List<SkinnedMeshRenderer> _skins = new List<SkinnedMeshRenderer>();
        /// <summary>
        /// Outlines measured from a seed's own meshes, keyed by seed. ForgetDeadShapes drops the
        /// entries whose seed was destroyed.
        /// </summary>
        private static readonly Dictionary<GameObject, FinalAscentShroomTreeData.Outline> _shapes
            = new Dictionary<GameObject, FinalAscentShroomTreeData.Outline>();

        // The ring around a player a spot is drawn from.
        private const float Nearest = 5f;
        /// <summary>
        /// Outer radius of the ring a spot is drawn from. Ground also counts every player within
        /// this distance of a spot.
        /// </summary>
        private const float Furthest = 75f;
        /// <summary>
        /// Ground found more than this far above the chosen player's centre is refused. The
        /// downward ray starts 2 units higher than this.
        /// </summary>
        private const float Above = 50f;
        /// <summary>
        /// Ground found more than this far below the player's centre is refused.
        /// </summary>
        private const float Below = 50f;
        /// <summary>
        /// Free requires the first 10 units straight above a sample point to hit no terrain or map
        /// collider.
        /// </summary>
        private const float Clearance = 10f;
        /// <summary>
        /// Number of sample points on each of Headroom's two rings.
        /// </summary>
        private const int Rim = 6;
        /// <summary>
        /// How far past the clearance Free looks for a ceiling; a miss within this range counts as
        /// open sky.
        /// </summary>
        private const float Lookup = 400f;
        /// <summary>
        /// Radius of the capsule that Stands sweeps where the stem goes.
        /// </summary>
        private const float Stem = 0.8f;
        /// <summary>
        /// Keep-out margin around cases, campfires and backpacks lying on the ground.
        /// </summary>
        private const float Keep = 2f;
        /// <summary>
        /// Keep-out margin around each player's 1 by 2.2 by 1 box.
        /// </summary>
        private const float Room = 1.5f;
        /// <summary>
        /// Smallest up component the ground normal may have; 0.64 lets slopes up to about 50
        /// degrees pass.
        /// </summary>
        private const float Flat = 0.64f;
        /// <summary>
        /// Total spots a hunt tries before it counts as a miss. At 16 tries per Step, that is at
        /// most 6 calls.
        /// </summary>
        private const int Tries = 96;

        // Each pass checks a few spots and yields.
        private const int TriesPerFrame = 16;
        /// <summary>
        /// Reap starts removing the oldest shrooms once more than this many are alive.
        /// </summary>
        internal const int MostTrees = 200;

        /// <summary>
        /// True while a hunt still has tries left and waits for the next Step.
        /// </summary>
        internal static bool Busy
        {
            get { return _hunt != null; }
        }

        // This run was already told that the cap was reached.
        private static bool _toldCap;

        // Looks into memory for seeds happen at most ten times per scene, and
        // never more than once every eight seconds.
        private static int _looks;
        /// <summary>
        /// Unscaled time before which LookInMemory will not search again.
        /// </summary>
        private static float _nextLook;
        /// <summary>
        /// Hunts that ended without a spot in a row. A success resets it, and the warning fires
        /// only when the count equals 12.
        /// </summary>
        private static int _misses;
        /// <summary>
        /// Handle of the scene that all cached state belongs to.
        /// </summary>
        private static int _sceneKey;
        /// <summary>
        /// The hunt waiting for its next Step, or null when none is running.
        /// </summary>
        private static Hunt _hunt;

        // The game's campfire registry, read once by reflection.
        private static List<Campfire> _fires;
        /// <summary>
        /// Most ids one Reap pass removes. Step also compares the miss count with it before
        /// warning.
        /// </summary>
        private const int WitherPerPass = 12;
        /// <summary>
        /// Smallest straight-line distance, vertical part included, between a new spot and any
        /// standing shroom that is not gone.
        /// </summary>
        private const float Apart = 7f;
        internal const float Grows = 1.4f;

        // Every plant is scaled down a little more than the game scatters them.
        private const float Smaller = 0.85f;
        /// <summary>
        /// Most memory searches per scene; together with LookEvery this gives at most ten searches
        /// spaced eight seconds apart.
        /// </summary>
        private const int MostLooks = 10;

        private const float LookEvery = 8f;

        /// <summary>
        /// Destroys every planted body and clears both indexes. It also resets the cap and stage
        /// notes so they are logged again in the next scene. _pending is left alone here.
        /// </summary>
        private static void ForgetStanding()
        {
            for (int i = 0; i < _standing.Count; i++)
            {
                if (_standing[i].Body != null)
                {
                    UnityEngine.Object.Destroy(_standing[i].Body);
                }
            }
            _standing.Clear();
            _standingIds.Clear();
            _toldCap = false;
            _toldStage = -1;
        }

        /// <summary>
        /// Prefers the templates FinalAscentShroomTrees provides. Only once that has failed does it
        /// fall back to the memory search, whose throttle may still answer null. Plant reads null
        /// as "not yet" and queues the plant.
        /// </summary>
        private static List<GameObject> Seeds()
        {
            if (FinalAscentShroomTrees.Ready)
            {
                return FinalAscentShroomTrees.Templates;
            }
            // The && short-circuits, so LookInMemory runs only after FinalAscentShroomTrees has
            // failed.
            return FinalAscentShroomTrees.Failed && LookInMemory() ? _seeds : null;
        }

        /// <summary>
        /// Gate for Sprout: it runs the scene check first so that Seeds answers for the current
        /// scene.
        /// </summary>
        private static bool Look()
        {
            SceneReset();
            return Seeds() != null;
        }

        // The remembered plants describe the previous stage. Forget them on
        // every real scene change.
        private static void SceneReset()
        {
            // Keyed by the scene handle, not the scene name.
            int key = (int)SceneManager.GetActiveScene().handle;
            if (key == _sceneKey)
            {
                return;
            }
            _sceneKey = key;
            _seeds.Clear();
            ForgetStanding();
            _pending.Clear();
            // Dropping the hunt matters because its player positions and kept boxes belong to the
            // old scene; Step finds nothing to do afterwards.
            _hunt = null;
            _looks = 0;
            _nextLook = 0f;
            _cases.Clear();
            _caseSet.Clear();
            _casesStage = int.MinValue;
            _boxes.Clear();
            // Shape entries of destroyed seeds go here; the live ones are kept across scenes.
            ForgetDeadShapes();
        }

        /// <summary>
        /// Finds bounce shroom templates loaded anywhere in memory when the shroom tree source has
        /// failed. It does its own scene check because it can be reached through Seeds without
        /// SceneReset running first. Unlike SceneReset, it leaves _pending and the hunt alone.
        /// </summary>
        private static bool LookInMemory()
        {
            int key = (int)SceneManager.GetActiveScene().handle;
            if (key != _sceneKey)
            {
                _sceneKey = key;
                _seeds.Clear();
                ForgetStanding();
                _looks = 0;
                _nextLook = 0f;
            }
            // Templates destroyed since the last search compare equal to null and are dropped. If
            // any remain, no new search is made.
            for (int i = _seeds.Count - 1; i >= 0; i--)
            {
                if (_seeds[i] == null)
                {
                    _seeds.RemoveAt(i);
                }
            }
            if (_seeds.Count > 0)
            {
                return true;
            }

            // Throttle, for example: a search at t=0 sets the next allowed search to t=8. After
            // the tenth search, this scene gets no more.
            if (_looks >= MostLooks || Time.unscaledTime < _nextLook)
            {
                return false;
            }
            _looks++;
            _nextLook = Time.unscaledTime + LookEvery;

            // One mushroom per name. Copies outside any scene are preferred;
            // copies placed in a scene are only borrowed when nothing else is
            // there.
            Dictionary<string, GameObject> found =
                new Dictionary<string, GameObject>(StringComparer.Ordinal);
            Dictionary<string, GameObject> borrowed =
                new Dictionary<string, GameObject>(StringComparer.Ordinal);

            // Objects that FinalAscentDelivery.Bearing returns for the tracker type are taken
            // first, one per name.
            foreach (GameObject placed in FinalAscentDelivery
                .Bearing<MushroomBounceBadgeTracker>())
            {
                if (placed != null && !found.ContainsKey(placed.name))
                {
                    found[placed.name] = placed;
                }
            }

            // Scans every loaded tracker, including those on assets outside any scene. The
            // tracker's grandparent is taken as the plant's root.
            foreach (MushroomBounceBadgeTracker tracker
                in Resources.FindObjectsOfTypeAll<MushroomBounceBadgeTracker>())
            {
                if (tracker == null)
                {
                    continue;
                }
                Transform t = tracker.transform;
                // A tracker with no grandparent has no root to clone and is skipped.
                if (t.parent == null || t.parent.parent == null)
                {
                    continue;
                }
                GameObject owner = t.parent.parent.gameObject;
                // A shroom that belongs to an item is not a plant.
                if (owner.GetComponentInParent<Item>(true) != null
                    || owner.GetComponentInChildren<Item>(true) != null)
                {
                    continue;
                }

                Scene source = owner.scene;
                // An invalid scene means the root is not placed in any scene, so it goes to found;
                // a placed copy goes to borrowed.
                Dictionary<string, GameObject> into = source.IsValid() ? borrowed : found;
                if (!into.ContainsKey(owner.name))
                {
                    into[owner.name] = owner;
                }
            }

            // Spawner prop lists are searched only when no copy outside a scene turned up. Sift
            // keeps only the props that carry a tracker.
            if (found.Count == 0)
            {
                foreach (PropSpawner spawner in Resources.FindObjectsOfTypeAll<PropSpawner>())
                {
                    if (spawner == null)
                    {
                        continue;
                    }
                    Sift(spawner.props, found);
                    if (spawner.overridePropsList != null)
                    {
                        Sift(spawner.overridePropsList.gameObjects, found);
                    }
                }
                foreach (DecorSpawner spawner in Resources.FindObjectsOfTypeAll<DecorSpawner>())
                {
                    if (spawner != null)
                    {
                        Sift(spawner.props, found);
                    }
                }
            }

            // Borrowed copies are used only when found is empty, so found and borrowed roots are
            // never mixed.
            _seeds.AddRange(found.Count > 0 ? found.Values : borrowed.Values);

            // Plainly ordered: the number has to mean the same shroom on every
            // machine.
            _seeds.Sort(delegate (GameObject a, GameObject b)
            {
                return string.CompareOrdinal(a.name, b.name);
            });

            if (_seeds.Count == 0)
            {
                // Warns on the first and the last search only, so the warning appears at most
                // twice per scene.
                if (_looks == 1 || _looks == MostLooks)
                {
                    FinalAscentShroomRain.Warn("no Roots bounce shroom in memory either (scene '"
                        + SceneManager.GetActiveScene().name + "', attempt "
                        + _looks + "/" + MostLooks + ") - this map has no Roots.");
                }
                return false;
            }

            // Joins the names for a single note, for example "A, B".
            StringBuilder names = new StringBuilder();
            for (int i = 0; i < _seeds.Count; i++)
            {
                if (names.Length > 0) names.Append(", ");
                names.Append(_seeds[i].name);
            }
            FinalAscentShroomRain.Note(_seeds.Count + " bounce shroom versions: " + names);
            return true;
        }

        /// <summary>
        /// Starts a hunt for one new shroom near the given characters. It does nothing while a hunt
        /// is running, while no seeds are available, or when the list is null or empty. A hunt made
        /// on a non-master is dropped by its first Step.
        /// </summary>
        internal static void Sprout(List<Character> upright)
        {
            if (_hunt != null || !Look() || upright == null || upright.Count == 0)
            {
                return;
            }

            List<GameObject> seeds = Seeds();
            // Range with int bounds excludes the top, so kind runs from 0 to Count - 1.
            byte kind = (byte)UnityEngine.Random.Range(0, seeds.Count);
            GameObject seed = seeds[kind];
            if (seed == null)
            {
                return;
            }

            float yaw = UnityEngine.Random.Range(0f, 360f);
            // Size uses the global random stream, like the kind and the yaw.
            float size = Size(seed.name);
            Hunt hunt = new Hunt
            {
                Kind = kind,
                Yaw = yaw,
                Size = size,
                Body = BodyOf(seed, size),
                Kept = Keepers(),
                Stage = FinalAscentShroomReaper.StageKey()
            };
            // A missing character keeps its slot with Present false, so People, Present and the
            // draw index stay lined up. Ground fails a try that draws such a slot.
            for (int i = 0; i < upright.Count; i++)
            {
                hunt.People.Add(upright[i] != null ? upright[i].Center : Vector3.zero);
                hunt.Present.Add(upright[i] != null);
            }
            // Keep the hunt on the generator state it was drawn from.
            hunt.Dice = UnityEngine.Random.state;
            _hunt = hunt;
            // The first batch of tries runs at once, in the same frame.
            Step();
        }

        // One frame's worth of the hunt: a few spots, then yield; failing or
        // succeeding is decided here and nowhere else.
        internal static void Step()
        {
            Hunt hunt = _hunt;
            if (hunt == null)
            {
                return;
            }
            // Cleared first and put back only when tries remain. A finished hunt, or any hunt on a
            // non-master, ends here.
            _hunt = null;
            if (!PhotonNetwork.IsMasterClient)
            {
                return;
            }

            Vector3 spot = Vector3.zero;
            bool found = false;

            // The hunt draws from its own stream, switched on only while it
            // asks, so the game's own random sequence stays untouched.
            UnityEngine.Random.State dice = UnityEngine.Random.state;
            // The finally block stores the advanced state in the hunt and restores the caller's
            // state, even if a try throws.
            UnityEngine.Random.state = hunt.Dice;
            try
            {
                // For example, with Tried at 80: to = min(96, 96) = 96, so this call makes the
                // last 16 tries.
                int to = Mathf.Min(hunt.Tried + TriesPerFrame, Tries);
                while (hunt.Tried < to)
                {
                    hunt.Tried++;
                    Vector3 at;
                    if (Ground(hunt, out at))
                    {
                        spot = at;
                        found = true;
                        break;
                    }
                }
            }
            finally
            {
                hunt.Dice = UnityEngine.Random.state;
                UnityEngine.Random.state = dice;
            }
            // No spot yet and tries left: the hunt waits for the next Step, and Busy stays true.
            if (!found && hunt.Tried < Tries)
            {
                _hunt = hunt;
                return;
            }
            if (!found)
            {
                _misses++;
                if (_misses == WitherPerPass)
                {
                    // Fires only when the count is exactly 12. The count keeps rising after that
                    // without repeating the warning.
                    FinalAscentShroomRain.Warn("no spot found twelve times in a row.");
                }
                return;
            }

            _misses = 0;

            // Which source gives the id depends on whether FinalAscentShroomKingdom is active.
            int id = FinalAscentShroomKingdom.Active ? FinalAscentShroomKingdom.NewId() : FinalAscentShroomReaper.Ids(1);
            FinalAscentWeatherApi.Deed("shroomrain", 203, 1f);
            // The arguments are in the order Plant takes them. When Broadcast reports false, the
            // shroom is planted on this client directly.
            if (!FinalAscentShroomReaper.Broadcast("RPC_FinalAscentShroom", new object[] { spot.x, spot.y, spot.z,
                hunt.Kind, hunt.Yaw, hunt.Size, id, hunt.Stage }))
            {
                Plant(spot, hunt.Kind, hunt.Yaw, hunt.Size, id, hunt.Stage);
            }
        }

        /// <summary>
        /// One try: it draws a player and a point on the ring around them, then runs the ground and
        /// room checks. True puts the spot in spot.
        /// </summary>
        private static bool Ground(Hunt hunt, out Vector3 spot)
        {
            spot = Vector3.zero;
            Body body = hunt.Body;
            List<Vector3> people = hunt.People;
            // Every slot has the same chance. A draw that hits an absent slot uses up a try
            // without testing anything.
            int draw = UnityEngine.Random.Range(0, people.Count);
            if (!hunt.Present[draw])
            {
                return false;
            }
            Vector3 where = people[draw];

            // Area-uniform between the near and the far edge of the ring.
            float angle = UnityEngine.Random.Range(0f, 2f * Mathf.PI);
            // Taking the square root of a value drawn uniformly between 25 and 5625 spreads spots
            // evenly by area. For example, the midpoint draw 2812.5 gives a reach of about 53, so
            // half the spots lie beyond 53.
            float reach = Mathf.Sqrt(UnityEngine.Random.Range(Nearest * Nearest, Furthest * Furthest));
            float x = where.x + Mathf.Cos(angle) * reach;
            float z = where.z + Mathf.Sin(angle) * reach;

            int nearby = 0;
            bool onTop = false;
            for (int i = 0; i < people.Count; i++)
            {
                if (!hunt.Present[i])
                    continue;
                Vector3 o = people[i];
                float across = (o.x - x) * (o.x - x) + (o.z - z) * (o.z - z);
                if (across <= Furthest * Furthest) nearby++;
                // A spot within 5 of any present player is refused, not only one close to the
                // drawn player.
                if (across < Nearest * Nearest) onTop = true;
            }
            if (onTop)
            {
                return false;
            }
            // A spot within 75 of n players is kept with chance 1/n, so a crowd does not draw n
            // times as many shrooms. For example, with 3 nearby it fails whenever the value
            // exceeds 1/3.
            if (nearby > 1 && UnityEngine.Random.value * nearby > 1f)
            {
                return false;
            }

            RaycastHit hit;
            // Starts 52 above the player and looks 104 down, reaching 52 below. The ±50 check then
            // trims both ends.
            Vector3 from = new Vector3(x, where.y + Above + 2f, z);
            if (!Floor(from, 2f * Above + 4f, out hit))
            {
                return false;
            }
            if (hit.normal.y < Flat)
            {
                return false;
            }

            // The height of the ground relative to the drawn player's centre, for example -12 when
            // the hit lies 12 below it.
            float stood = hit.point.y - where.y;
            if (stood > Above || stood < -Below)
            {
                return false;
            }

            Vector3 on = hit.point;
            // The checks are: distance to other shrooms, player boxes, case, fire and backpack
            // boxes, rock-only stem room, no ground inside the plant's height, a clear cap volume,
            // and open sky. Any one of them fails the try.
            if (Crowded(on) || Touches(on, body, hunt) || Blocks(on, body, hunt.Kept)
                || !Stands(on) || !Fits(on, body) || !CapFree(on, body) || !Headroom(on, body))
            {
                return false;
            }

            spot = on;
            return true;
        }

        // Looks down through whatever is not ground; water ends the look.
        internal static bool Floor(Vector3 from, float length, out RaycastHit hit)
        {
            // Ground layers and water share one mask, so a single cast reports whichever comes
            // first.
            int mask = HelperFunctions.terrainMapMask.value | WaterMask;
            // Up to five hops. Each hop that hits something that is neither water nor ground
            // restarts 0.05 below that hit, with the length cut by the same amount; for example, a
            // hit at 10 continues from 10.05 down with length - 10.05 left.
            for (int hop = 0; hop < 5 && length > 0f; hop++)
            {
                if (!Physics.Raycast(from, Vector3.down, out hit, length, mask, QueryTriggerInteraction.Ignore))
                {
                    return false;
                }
                // Water ends the search with no ground, even when ground lies below it.
                if (Wet(hit.collider))
                {
                    return false;
                }
                // Success leaves hit holding this ground hit for the caller.
                if (Grown(hit.collider))
                {
                    return true;
                }

                float pass = hit.distance + 0.05f;
                from += Vector3.down * pass;
                length -= pass;
            }
            // Five hops spent, or length used up, without reaching ground.
            hit = default(RaycastHit);
            return false;
        }

        private static bool Wet(Collider c)
        {
            // Shift binds tighter than &, so this tests the collider's own layer bit against the
            // water mask. A "Water" tag counts as well.
            return c != null && (0 != (1 << c.gameObject.layer & WaterMask) || c.CompareTag("Water"));
        }

        private static bool Grown(Collider c)
        {
            if (c == null)
            {
                return false;
            }
            // The terrain layer always counts as ground. The map layer counts only when Rock
            // accepts the collider.
            int mask = 1 << c.gameObject.layer;
            if (0 != (HelperFunctions.terrainMask.value & mask))
            {
                return true;
            }
            return 0 != (HelperFunctions.MapMask.value & mask) && Rock(c);
        }

        /// <summary>
        /// Decides by the collider object's name, its parent's name and its tags. The bridge and
        /// spike exclusion is checked before anything else, then the four stone tags, then the rock
        /// words. All name tests ignore case.
        /// </summary>
        internal static bool Rock(Collider c)
        {
            GameObject go = c.gameObject;
            string name = go.name;
            Transform parent = go.transform.parent;
            // With no parent the owner name is empty, and an empty name matches none of the words.
            string owner = parent != null ? parent.name : "";
            // Bridges and spikes are not ground, whatever they are named after.
            if (Says(name, "Bridge") || Says(owner, "Bridge")
                || Says(name, "Spike") || Says(owner, "Spike"))
            {
                return false;
            }
            if (go.CompareTag("Stone1") || go.CompareTag("Stone2")
                || go.CompareTag("Stone3") || go.CompareTag("Stone4"))
            {
                return true;
            }
            return Says(name, "Basalt") || Says(name, "Rock") || Says(name, "Cliff")
                || Says(owner, "Basalt") || Says(owner, "Rock") || Says(owner, "Cliff");
        }

        private static bool Says(string name, string word)
        {
            return name.IndexOf(word, StringComparison.OrdinalIgnoreCase) >= 0;
        }

        /// <summary>
        /// Only the first count slots of _near hold this query's results; anything after them is
        /// left over from earlier queries.
        /// </summary>
        private static bool AnyForeign(int count)
        {
            for (int i = 0; i < count; i++)
            {
                if (_near[i] != null && !Rock(_near[i]))
                {
                    return true;
                }
            }
            return false;
        }

        // Nothing but rock may stand where the stem goes.
        private static bool Stands(Vector3 at)
        {
            // The capsule's sphere centres sit 1 and 3.3 above the spot with radius 0.8, so it
            // spans heights 0.2 to 4.1. Level ground at the spot itself stays outside it.
            Vector3 above = at + Vector3.up * 1f;
            Vector3 gone = at + Vector3.up * 3.3f;
            return !AnyForeign(Physics.OverlapCapsuleNonAlloc(above, gone, Stem, _near,
                HelperFunctions.MapMask, QueryTriggerInteraction.Ignore));
        }

        /// <summary>
        /// Casts from 0.3 above the spot up to the plant's top, at least 0.1 long. With back faces
        /// on, a spot inside hollow or overhanging terrain is hit from within and refused.
        /// </summary>
        private static bool Fits(Vector3 at, Body body)
        {
            bool was = Physics.queriesHitBackfaces;
            Physics.queriesHitBackfaces = true;
            bool held;
            try
            {
                held = !Physics.Raycast(at + Vector3.up * 0.3f, Vector3.up,
                    Mathf.Max(body.Top - 0.3f, 0.1f), HelperFunctions.terrainMapMask,
                    QueryTriggerInteraction.Ignore);
            }
            finally
            {
                // Restores the global physics setting even when the raycast throws.
                Physics.queriesHitBackfaces = was;
            }
            return held;
        }

        // Only where the cap is actually being planted.
        private static bool CapFree(Vector3 at, Body body)
        {
            // For example, CapBottom 2, Top 4 and Widest 3 give a box centred 3 above the spot,
            // with half extents 1.8, 1 and 1.8.
            float low = body.CapBottom, top = body.Top, across = body.Widest * 0.6f;
            Vector3 center = at + Vector3.up * ((low + top) * 0.5f);
            Vector3 half = new Vector3(across, Mathf.Max((top - low) * 0.5f, 0.2f), across);
            return !AnyForeign(Physics.OverlapBoxNonAlloc(center, half, _near,
                Quaternion.identity, HelperFunctions.MapMask, QueryTriggerInteraction.Ignore));
        }

        // Open sky over the cap, at its middle or on one of two rings around
        // it. Backfaces count too, so the underside of leaning rock is seen.
        private static bool Headroom(Vector3 at, Body body)
        {
            // Back faces stay on for every Free call below; the finally block restores the
            // caller's setting.
            bool was = Physics.queriesHitBackfaces;
            Physics.queriesHitBackfaces = true;
            try
            {
                float top = at.y + body.Top;
                // Tries the centre first, then six points at half the widest reach, then six at
                // 0.9 of it. The first free point decides, so up to 13 points are tried.
                if (Free(new Vector3(at.x, top, at.z)))
                {
                    return true;
                }
                for (int ring = 0; ring < 2; ring++)
                {
                    float spoke = body.Widest * (ring == 0 ? 0.5f : 0.9f);
                    // Ring 1 is turned by π/6, putting its points halfway between those of ring 0.
                    float turn = ring * Mathf.PI / Rim;
                    for (int i = 0; i < Rim; i++)
                    {
                        float a = turn + i * 2f * Mathf.PI / Rim;
                        Vector3 want = new Vector3(at.x + Mathf.Cos(a) * spoke, top,
                            at.z + Mathf.Sin(a) * spoke);
                        if (Free(want))
                        {
                            return true;
                        }
                    }
                }
                return false;
            }
            finally
            {
                Physics.queriesHitBackfaces = was;
            }
        }

        /// <summary>
        /// A point counts as free when nothing lies within the clearance above it. Beyond the
        /// clearance, it is free when nothing lies within the lookup range, or when the first
        /// surface met is hit identically with back faces off, meaning that face is turned toward
        /// the point. Free expects back faces to be on when it is called.
        /// </summary>
        private static bool Free(Vector3 p)
        {
            int mask = (int)HelperFunctions.terrainMapMask;
            if (Physics.Raycast(p, Vector3.up, Clearance, mask, QueryTriggerInteraction.Ignore))
            {
                return false;
            }
            Vector3 above = p + Vector3.up * Clearance;
            RaycastHit first;
            if (!Physics.Raycast(above, Vector3.up, out first, Lookup, mask, QueryTriggerInteraction.Ignore))
            {
                return true;
            }
            // The second cast has back faces off. Matching collider and distance show that the
            // first hit was a front face; a back face met first makes the point fail.
            Physics.queriesHitBackfaces = false;
            RaycastHit exact;
            bool frontFace = Physics.Raycast(above, Vector3.up, out exact, Lookup, mask, QueryTriggerInteraction.Ignore);
            // Sets back faces to true again, not to the caller's earlier value; Headroom's finally
            // puts the original back.
            Physics.queriesHitBackfaces = true;
            return frontFace && exact.collider == first.collider && Mathf.Abs(exact.distance - first.distance) < 0.05f;
        }

        /// <summary>
        /// Each present player is treated as a 1 by 2.2 by 1 box around their centre, with Room as
        /// margin.
        /// </summary>
        private static bool Touches(Vector3 at, Body body, Hunt hunt)
        {
            for (int i = 0; i < hunt.People.Count; i++)
            {
                if (hunt.Present[i] && Near(at, body, new Bounds(hunt.People[i], new Vector3(1f, 2.2f, 1f)), Room))
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Every box from Keepers is tested with the wider Keep margin.
        /// </summary>
        private static bool Blocks(Vector3 at, Body body, List<Bounds> kept)
        {
            for (int i = 0; i < kept.Count; i++)
            {
                if (Near(at, body, kept[i], Keep))
                {
                    return true;
                }
            }
            return false;
        }

        // Vertical overlap with the plant's own height range widened by the
        // keep-out, then whether that height's own width is in reach
        // horizontally.
        private static bool Near(Vector3 at, Body body, Bounds box, float keep)
        {
            // The box's height band, widened by keep, relative to the spot. For example, a box
            // from 10 to 12 seen from at.y 11 with keep 2 gives -3 to 3. A band that misses the
            // plant's Bottom to Top range cannot touch it.
            float low = box.min.y - keep - at.y;
            float high = box.max.y + keep - at.y;
            if (high < body.Bottom || low > body.Top)
            {
                return false;
            }
            // Horizontal gap from the spot to the box on each axis; it is 0 when the spot lies
            // within the box's span on that axis.
            float across = Mathf.Max(box.min.x - at.x, Mathf.Max(0f, at.x - box.max.x));
            float back = Mathf.Max(box.min.z - at.z, Mathf.Max(0f, at.z - box.max.z));
            // The plant's widest ring within that height band, plus the margin, is how far the box
            // may not come.
            float reach = body.Width(low, high) + keep;
            return across * across + back * back < reach * reach;
        }

        // What a fresh spot may not stand in: every supply case the game has
        // placed, every campfire, plus every backpack lying on the ground.
        internal static List<Bounds> Keepers()
        {
            // One object walk per stage, unless the cases changed.
            int stage = FinalAscentShroomReaper.StageKey();
            // Rebuilt when the stage changes or a case vanished or appeared, so a stable stage
            // costs no object search.
            if (stage != _casesStage || CasesStale())
            {
                _casesStage = stage;
                _cases.Clear();
                _caseSet.Clear();
                // Without an inactive flag this finds only active cases; _caseSet skips any found
                // twice.
                Luggage[] found = UnityEngine.Object.FindObjectsByType<Luggage>(FindObjectsSortMode.None);
                for (int i = 0; i < found.Length; i++)
                {
                    Luggage luggage = found[i];
                    if (luggage != null && _caseSet.Add(luggage))
                    {
                        _cases.Add(luggage);
                    }
                }
                // Active cases in the game's registry that the search missed are added too.
                List<Luggage> registered = Luggage.ALL_LUGGAGE;
                for (int i = 0; registered != null && i < registered.Count; i++)
                {
                    Luggage luggage = registered[i];
                    if (luggage == null || !luggage.gameObject.activeInHierarchy
                        || !_caseSet.Add(luggage))
                    {
                        continue;
                    }
                    _cases.Add(luggage);
                }
                // Without the game's registry the scene's campfires are found
                // once per rebuild.
                if (Fires() == null)
                {
                    // Campfires are searched only on a rebuild, so a campfire added later waits
                    // for the next rebuild.
                    _firesFound.Clear();
                    _firesFound.AddRange(UnityEngine.Object.FindObjectsByType<Campfire>(FindObjectsSortMode.None));
                }
            }
            // The boxes are rebuilt on every call. Cases and fires come from the _boxes cache,
            // while ground backpacks are measured anew each time.
            _kept.Clear();
            for (int i = 0; i < _cases.Count; i++)
            {
                if (_cases[i] != null)
                {
                    _kept.Add(BoxOf(_cases[i].gameObject, true));
                }
            }
            List<Campfire> fires = Fires() ?? _firesFound;
            for (int i = 0; i < fires.Count; i++)
            {
                if (fires[i] != null)
                {
                    _kept.Add(BoxOf(fires[i].gameObject, true));
                }
            }
            List<Item> items = Item.ALL_ACTIVE_ITEMS;
            for (int i = 0; i < items.Count; i++)
            {
                Item item = items[i];
                // Only backpacks lying on the ground count; items of other types, or in other
                // states, do not block a spot.
                if (item != null && item is Backpack && item.itemState == ItemState.Ground)
                {
                    _kept.Add(BoxOf(item.gameObject, false));
                }
            }
            return _kept;
        }

        /// <summary>
        /// Mirror of _cases for fast membership tests in Keepers and CasesStale.
        /// </summary>
        private static readonly HashSet<Luggage> _caseSet = new HashSet<Luggage>();

        // A case went away, or the game registered an active case not yet
        // known.
        private static bool CasesStale()
        {
            // A case that was destroyed or went inactive makes the list stale.
            for (int i = 0; i < _cases.Count; i++)
            {
                if (_cases[i] == null || !_cases[i].gameObject.activeInHierarchy)
                {
                    return true;
                }
            }

            List<Luggage> registered = Luggage.ALL_LUGGAGE;
            for (int i = 0; registered != null && i < registered.Count; i++)
            {
                Luggage luggage = registered[i];
                // An active registered case that is not yet known also makes it stale.
                if (luggage != null && !_caseSet.Contains(luggage)
                    && luggage.gameObject.activeInHierarchy)
                {
                    return true;
                }
            }

            return false;
        }

        private static List<Campfire> Fires()
        {
            // _fires stays null while the field holds no list, so the read is tried again on each
            // call until it gives one.
            if (_fires == null && FiresField != null)
            {
                _fires = FiresField.GetValue(null) as List<Campfire>;
            }
            return _fires;
        }

        /// <summary>
        /// Box around an object's mesh and skinned renderers. It starts as a 1 unit cube at the
        /// object's position, and that cube is returned only when no renderer is found. A still
        /// object's box is cached by instance id.
        /// </summary>
        private static Bounds BoxOf(GameObject go, bool still)
        {
            int id = go.GetInstanceID();
            // A still thing keeps its box once measured; a moving one is
            // re-measured on every ask.
            Bounds hit;
            if (still && _boxes.TryGetValue(id, out hit))
            {
                return hit;
            }
            hit = new Bounds(go.transform.position, Vector3.one);
            bool any = false;
            // Fills the reused buffer with the renderers of the object and its children; inactive
            // children are not included.
            go.GetComponentsInChildren(_meshes);
            for (int i = 0; i < _meshes.Count; i++)
            {
                hit = Grow(hit, _meshes[i].bounds, ref any);
            }
            go.GetComponentsInChildren(_skins);
            for (int i = 0; i < _skins.Count; i++)
            {
                hit = Grow(hit, _skins[i].bounds, ref any);
            }
            // Both buffers are emptied so they hold no renderer references between calls.
            _meshes.Clear();
            _skins.Clear();
            if (still)
            {
                _boxes[id] = hit;
            }
            return hit;
        }

        /// <summary>
        /// The first renderer's bounds replace the placeholder cube instead of being merged into
        /// it, so the cube adds nothing to a real box.
        /// </summary>
        private static Bounds Grow(Bounds box, Bounds more, ref bool any)
        {
            if (!any)
            {
                any = true;
                return more;
            }
            box.Encapsulate(more);
            return box;
        }

        /// <summary>
        /// The outline's scale is the largest absolute axis of the seed's local scale times size.
        /// For example, (1.2, 1, 1) with size 0.5 gives 0.6. This matches Plant, which scales the
        /// clone by the seed's local scale times size.
        /// </summary>
        private static Body BodyOf(GameObject seed, float size)
        {
            Vector3 lean = seed.transform.localScale;
            return new Body
            {
                Shape = ShapeOf(seed),
                Scale = Mathf.Max(Mathf.Abs(lean.x), Mathf.Max(Mathf.Abs(lean.y), Mathf.Abs(lean.z))) * size
            };
        }

        private static FinalAscentShroomTreeData.Outline ShapeOf(GameObject seed)
        {
            // The measured outline first; the local cache and the seed's own
            // meshes are the fallback.
            FinalAscentShroomTreeData.Outline shape = FinalAscentShroomTrees.OutlineOf(seed);
            // The outline from FinalAscentShroomTrees wins. Otherwise a copy cached here is used,
            // and only a seed seen for the first time is measured from its meshes.
            if (shape != null || _shapes.TryGetValue(seed, out shape))
            {
                return shape;
            }
            List<float> points = new List<float>();
            Matrix4x4 toLocal = seed.transform.worldToLocalMatrix;
            // Inactive children are included so the whole plant is measured.
            MeshFilter[] filters = seed.GetComponentsInChildren<MeshFilter>(true);
            for (int i = 0; i < filters.Length; i++)
            {
                Mesh mesh = filters[i].sharedMesh;
                if (mesh == null)
                {
                    continue;
                }
                // Maps each mesh's vertices into the seed's own space, so the outline does not
                // depend on where the seed stands.
                Matrix4x4 meshToLocal = toLocal * filters[i].transform.localToWorldMatrix;
                if (mesh.isReadable)
                {
                    Vector3[] vertices = mesh.vertices;
                    for (int v = 0; v < vertices.Length; v++)
                    {
                        Add(points, meshToLocal.MultiplyPoint3x4(vertices[v]));
                    }
                    continue;
                }
                // A mesh that cannot be read leaves the eight corners of its box.
                Bounds box = mesh.bounds;
                // Bits 0, 1 and 2 of the corner index pick min or max on x, y and z, giving all
                // eight corners.
                for (int corner = 0; corner < 8; corner++)
                {
                    Add(points, meshToLocal.MultiplyPoint3x4(new Vector3(
                        (corner & 1) == 0 ? box.min.x : box.max.x,
                        (corner & 2) == 0 ? box.min.y : box.max.y,
                        (corner & 4) == 0 ? box.min.z : box.max.z)));
                }
            }
            // Measure gets the flattened coordinates and the point count, three floats per point.
            shape = FinalAscentShroomTreeData.Measure(points.ToArray(), points.Count / 3);
            _shapes[seed] = shape;
            return shape;
        }

        /// <summary>
        /// Appends one point as three floats in x, y, z order, the layout Measure reads.
        /// </summary>
        private static void Add(List<float> points, Vector3 p)
        {
            points.Add(p.x);
            points.Add(p.y);
            points.Add(p.z);
        }

        /// <summary>
        /// Destroyed seeds compare equal to null. Their entries are collected first and removed
        /// afterwards, because a dictionary cannot be changed while it is being iterated.
        /// </summary>
        private static void ForgetDeadShapes()
        {
            List<GameObject> gone = null;
            foreach (KeyValuePair<GameObject, FinalAscentShroomTreeData.Outline> row in _shapes)
            {
                if (row.Key == null)
                {
                    if (gone == null) gone = new List<GameObject>();
                    gone.Add(row.Key);
                }
            }
            if (gone != null)
            {
                foreach (GameObject dead in gone)
                {
                    _shapes.Remove(dead);
                }
            }
        }

        /// <summary>
        /// Copies the props that carry a tracker somewhere under them into the map. The first prop
        /// with a given name wins, and a null list is ignored.
        /// </summary>
        private static void Sift(GameObject[] list, Dictionary<string, GameObject> into)
        {
            if (list == null)
            {
                return;
            }
            foreach (GameObject candidate in list)
            {
                if (candidate == null || into.ContainsKey(candidate.name)
                    || candidate.GetComponentInChildren
                        <MushroomBounceBadgeTracker>(true) == null)
                {
                    continue;
                }
                into[candidate.name] = candidate;
            }
        }

        /// <summary>
        /// Shrooms already marked gone do not block a spot, even while they are still withering.
        /// </summary>
        private static bool Crowded(Vector3 where)
        {
            for (int i = 0; i < _standing.Count; i++)
            {
                if (!_standing[i].Gone && (_standing[i].Where - where).sqrMagnitude < Apart * Apart)
                {
                    return true;
                }
            }
            return false;
        }

        // Every client sprouts the named shroom; an id is planted only once.
        internal static void Plant(Vector3 where, byte kind, float yaw, float size, int id, int stage)
        {
            // Sprouts one named shroom on this client. It refuses an id that is standing or
            // queued. While a player has just arrived, and not during a Flush, the request is
            // queued. It is also queued while the seeds are not ready but have not failed.
            SceneReset();
            if (_standingIds.ContainsKey(id) || _pending.Exists(one => one.Id == id))
            {
                return;
            }
            if (!_draining && FinalAscentCatchUp.JustArrived)
            {
                _pending.Add(new Sprouting { Where = where, Kind = kind, Yaw = yaw, Size = size, Id = id, Stage = stage });
                FinalAscentShroomReaper.Wake();
                return;
            }

            List<GameObject> seeds = Seeds();
            if (seeds == null)
            {
                // Once the template source has failed and the memory search gives nothing, the
                // plant is dropped instead of queued.
                if (!FinalAscentShroomTrees.Failed)
                {
                    _pending.Add(new Sprouting { Where = where, Kind = kind, Yaw = yaw, Size = size, Id = id, Stage = stage });
                    FinalAscentShroomTrees.Warm();
                    FinalAscentShroomReaper.Wake();
                }
                return;
            }

            // A kind beyond this client's list falls back to the first template.
            GameObject seed = seeds[kind >= seeds.Count ? 0 : kind];
            if (seed == null)
            {
                return;
            }

            // Cloned into the inactive nursery, so nothing on it wakes before
            // the spawners on it are gone.
            GameObject body = UnityEngine.Object.Instantiate(seed, Attic(), false);
            body.name = seed.name;
            foreach (DecorSpawner spawner in body.GetComponentsInChildren<DecorSpawner>(true))
            {
                // DestroyImmediate removes the components before activation. A deferred Destroy
                // would let them run once when the clone wakes.
                UnityEngine.Object.DestroyImmediate(spawner);
            }
            foreach (PropSpawner spawner in body.GetComponentsInChildren<PropSpawner>(true))
            {
                UnityEngine.Object.DestroyImmediate(spawner);
            }
            foreach (MultipleGroundPoints points in body.GetComponentsInChildren<MultipleGroundPoints>(true))
            {
                UnityEngine.Object.DestroyImmediate(points);
            }
            foreach (SpineCheck check in body.GetComponentsInChildren<SpineCheck>(true))
            {
                UnityEngine.Object.DestroyImmediate(check);
            }
            foreach (PropGrouper grouper in body.GetComponentsInChildren<PropGrouper>(true))
            {
                UnityEngine.Object.DestroyImmediate(grouper);
            }
            // Detached from the nursery before being placed, so the clone's transform no longer
            // depends on the holder.
            body.transform.SetParent(null, false);
            body.transform.SetPositionAndRotation(where, Quaternion.Euler(0f, yaw, 0f));
            // The same scale that BodyOf measured with, so the spot checks match the planted size.
            body.transform.localScale = seed.transform.localScale * size;
            // Ids that FinalAscentShroomKingdom claims grow further and are marked by it.
            if (FinalAscentShroomKingdom.IsRealm(id))
            {
                body.transform.localScale *= FinalAscentShroomKingdom.Grow(id);
                FinalAscentShroomKingdom.Mark(body, id);
            }
            // Added while the clone is still asleep. Uproot looks for this component to wither the
            // plant instead of destroying it.
            body.AddComponent<FinalAscentShroomGrow>();
            body.SetActive(true);

            Standing standing = new Standing
            {
                Id = id,
                Stage = stage,
                Where = where,
                Body = body,
                Kind = kind,
                Yaw = yaw,
                Size = size
            };
            // Both indexes get the record, so later copies of this id are ignored.
            _standing.Add(standing);
            _standingIds[id] = standing;
            FinalAscentShroomReaper.Wake();
        }

        // The master picks, a few per pass, the shrooms of a stage that was
        // left and then the oldest over the cap - only those nobody is near.
        internal static void Reap(int stage, List<Vector3> people)
        {
            // Two steps per pass, 12 ids at most. The first picks far shrooms of a stage that was
            // left; the second picks the oldest far ones that are over the cap. The picked ids go
            // out together in one message.
            _doomed.Clear();
            int alive = 0;
            int left = 0;
            for (int i = 0; i < _standing.Count; i++)
            {
                Standing one = _standing[i];
                // Picked marks this pass's choices, so the second loop cannot pick the same shroom
                // twice.
                one.Picked = false;
                if (one.Gone || one.Body == null)
                {
                    continue;
                }
                alive++;
                if (FinalAscentShroomReaper.Left(one.Stage, stage))
                {
                    left++;
                    if (_doomed.Count < WitherPerPass && FinalAscentShroomReaper.Far(one.Where, people))
                    {
                        one.Picked = true;
                        _doomed.Add(one.Id);
                    }
                }
            }

            // For example, 215 alive with 4 already picked gives over = 11. This pass adds 8 more,
            // reaching 12, and the remaining 3 wait for the next pass.
            int over = alive - _doomed.Count - MostTrees;
            for (int i = 0; i < _standing.Count && over > 0 && _doomed.Count < WitherPerPass; i++)
            {
                Standing one = _standing[i];
                if (one.Picked || one.Gone || one.Body == null || !FinalAscentShroomReaper.Far(one.Where, people))
                {
                    continue;
                }
                one.Picked = true;
                _doomed.Add(one.Id);
                over--;
                if (!_toldCap)
                {
                    _toldCap = true;
                    FinalAscentShroomRain.Note(string.Format("Cap of {0} bounce shrooms reached - from now on ", MostTrees)
                        + string.Format("the oldest shrink away (never closer than {0:0} m to a player).", 40f));
                }
            }

            // The stage note is logged once per stage.
            if (left > 0 && _toldStage != stage)
            {
                _toldStage = stage;
                FinalAscentShroomRain.Note(string.Format("Stage left - {0} bounce shrooms of the old stage shrink away, ", left)
                    + string.Format("once nobody is closer than {0:0} m.", 40f));
            }

            if (_doomed.Count == 0)
            {
                return;
            }
            int[] ids = _doomed.ToArray();
            // When Broadcast reports false, the shrooms are removed on this client directly.
            if (!FinalAscentShroomReaper.Broadcast("RPC_FinalAscentShroomsGone", new object[] { ids }))
            {
                Uproot(ids);
            }
        }

        /// <summary>
        /// Marks each known id gone and starts its wither, or destroys the body when it has no grow
        /// component. An id not yet planted is removed from the queue, so a shroom removed before
        /// it sprouted does not appear later. Gone records stay in the list until Prune.
        /// </summary>
        internal static void Uproot(int[] ids)
        {
            if (ids == null)
            {
                return;
            }
            for (int i = 0; i < ids.Length; i++)
            {
                Standing one;
                if (_standingIds.TryGetValue(ids[i], out one))
                {
                    if (one.Gone)
                    {
                        continue;
                    }
                    one.Gone = true;
                    if (one.Body != null)
                    {
                        FinalAscentShroomGrow grow = one.Body.GetComponent<FinalAscentShroomGrow>();
                        if (grow != null)
                        {
                            grow.Wither();
                        }
                        else
                        {
                            UnityEngine.Object.Destroy(one.Body);
                        }
                    }
                }
                else
                {
                    for (int p = _pending.Count - 1; p >= 0; p--)
                    {
                        if (_pending[p].Id == ids[i])
                        {
                            _pending.RemoveAt(p);
                        }
                    }
                }
            }
        }

        // A player who joins late is told every shroom still standing.
        internal static int CatchUp(PhotonView via, Photon.Realtime.Player to)
        {
            // Runs the scene check first, so shrooms of a previous scene are not sent.
            SceneReset();
            int told = 0;
            for (int i = 0; i < _standing.Count; i++)
            {
                Standing one = _standing[i];
                if (one.Gone || one.Body == null)
                {
                    continue;
                }
                // One message per standing shroom, with the same arguments the master broadcasts.
                // A receiver's Plant ignores ids it already has.
                via.RPC("RPC_FinalAscentShroom", to, new object[] { one.Where.x, one.Where.y, one.Where.z,
                    one.Kind, one.Yaw, one.Size, one.Id, one.Stage });
                told++;
            }
            return told;
        }

        /// <summary>
        /// Compacts the list in place. Gone or destroyed records are dropped together with their
        /// ids, and the survivors keep their order, which Reap depends on for oldest-first
        /// trimming.
        /// </summary>
        internal static void Prune()
        {
            SceneReset();
            int kept = 0;
            for (int i = 0; i < _standing.Count; i++)
            {
                Standing one = _standing[i];
                if (one.Gone || one.Body == null)
                {
                    _standingIds.Remove(one.Id);
                }
                else
                {
                    _standing[kept++] = one;
                }
            }
            if (kept < _standing.Count)
            {
                _standing.RemoveRange(kept, _standing.Count - kept);
            }
        }

        /// <summary>
        /// Size follows floor + (soft - floor) * u^bend, times 0.85. For example, a plain name with
        /// u = 0.5 gives 0.2 + 0.45 * 0.25 = 0.3125, then about 0.266. Plain names range from 0.17
        /// to 0.5525, and names containing "Evil" from 0.255 to 0.4675, with a power of 4 that
        /// pulls more of them toward the low end.
        /// </summary>
        private static float Size(string name)
        {
            float floor, soft, bend;
            if (name.IndexOf("Evil", StringComparison.OrdinalIgnoreCase) >= 0)
            {
                floor = 0.3f;
                soft = 0.55f;
                bend = 4f;
            }
            else
            {
                floor = 0.2f;
                soft = 0.65f;
                bend = 2f;
            }
            return (floor + (soft - floor) * Mathf.Pow(UnityEngine.Random.value, bend)) * Smaller;
        }

        /// <summary>
        /// One planted shroom. Its fields mirror the broadcast arguments, so CatchUp can resend
        /// them as they were.
        /// </summary>
        private sealed class Standing
        {
            internal int Id;
            internal int Stage;
            internal Vector3 Where;
            internal byte Kind;
            internal float Yaw;
            internal float Size;
            internal GameObject Body;
            /// <summary>
            /// Set by Uproot; Body may still exist while the plant shrinks.
            /// </summary>
            internal bool Gone;
            /// <summary>
            /// Scratch flag that each Reap pass resets before it picks.
            /// </summary>
            internal bool Picked;
        }

        /// <summary>
        /// State a search carries between Step calls: what to plant, where the players were, what
        /// to avoid, and the private random state.
        /// </summary>
        private sealed class Hunt
        {
            internal byte Kind;
            internal float Yaw;
            internal float Size;
            internal Body Body;
            /// <summary>
            /// Player centres at the moment of the Sprout call, kept parallel to Present.
            /// </summary>
            internal readonly List<Vector3> People = new List<Vector3>();
            internal readonly List<bool> Present = new List<bool>();
            internal List<Bounds> Kept;
            internal int Stage;
            internal UnityEngine.Random.State Dice;

            /// <summary>
            /// Counts every try, including those that drew an absent player.
            /// </summary>
            internal int Tried;
        }

        /// <summary>
        /// An outline together with the scale of this particular plant. Each property returns the
        /// outline value multiplied by that scale.
        /// </summary>
        private struct Body
        {
            // The measured outline: its vertical reach and its widest ring,
            // per cut of the height.
            internal FinalAscentShroomTreeData.Outline Shape;
            /// <summary>
            /// Multiplies every outline measure to give world units.
            /// </summary>
            internal float Scale;

            internal float Top { get { return Shape.High * Scale; } }
            internal float Bottom { get { return Shape.Low * Scale; } }
            internal float Widest { get { return Shape.Widest * Scale; } }

            // Where the cap begins above the stem.
            internal float CapBottom { get { return Shape.CapLow * Scale; } }

            // How far out the plant inside [from, to] (body-local heights)
            // spreads.
            internal float Width(float from, float to)
            {
                // The outline height is cut into 12 bands. For example, Low 0, High 6 and Scale
                // 0.5 give a step of 0.5; a query from 1 to 2 in world units becomes 2 to 4
                // unscaled, which covers bands 4 through 8.
                float step = (Shape.High - Shape.Low) / 12f;
                // Heights beyond the plant clamp to its first or last band.
                int first = Mathf.Clamp(Mathf.FloorToInt((from / Scale - Shape.Low) / step),
                    0, 11);
                int last = Mathf.Clamp(Mathf.FloorToInt((to / Scale - Shape.Low) / step),
                    0, 11);
                float widest = 0f;
                for (int i = first; i <= last; i++)
                {
                    widest = Mathf.Max(widest, Shape.Rings[i]);
                }
                return widest * Scale;
            }
        }

        /// <summary>
        /// A plant that had to wait, holding the same arguments Plant takes.
        /// </summary>
        private struct Sprouting
        {
            internal Vector3 Where;
            internal byte Kind;
            internal float Yaw;
            internal float Size;
            internal int Id;
            internal int Stage;
        }

        // --------- PLANTS THAT HAD TO WAIT ----------

        // Waiting plants are flushed a few per frame; while they are, a plant
        // is not sent back to the queue.
        private static bool _draining;
        /// <summary>
        /// Most waiting plants sprouted per Flush call.
        /// </summary>
        private const int FlushPerFrame = 6;
        /// <summary>
        /// Batch taken out of _pending before planting. Plant's duplicate check also looks in
        /// _pending, so an entry still there would reject itself.
        /// </summary>
        private static readonly List<Sprouting> _due = new List<Sprouting>();

        internal static bool Pending
        {
            get { return _pending.Count > 0; }
        }

        internal static void Flush()
        {
            // Waits until seeds are available, so Plant does not queue the batch again.
            if (_pending.Count == 0 || Seeds() == null)
            {
                return;
            }
            int take = Mathf.Min(FlushPerFrame, _pending.Count);
            _due.Clear();
            _due.AddRange(_pending.GetRange(0, take));
            _pending.RemoveRange(0, take);
            // While this is set, Plant skips the just-arrived queueing and sprouts at once.
            _draining = true;
            try
            {
                for (int i = 0; i < _due.Count; i++)
                {
                    Sprouting one = _due[i];
                    Plant(one.Where, one.Kind, one.Yaw, one.Size, one.Id, one.Stage);
                }
            }
            finally
            {
                // Reset in finally, so a failing plant does not leave later plants bypassing the
                // queue.
                _draining = false;
                _due.Clear();
            }
        }

        private static Transform _attic;

        private static Transform Attic()
        {
            // Created on first use, and again if it was destroyed.
            if (_attic == null)
            {
                // An inactive holder that survives scene loads; clones start
                // under it so they stay asleep until placed.
                GameObject holding = new GameObject("FA_ShroomNursery");
                // Set inactive before any clone is placed under it, so clones start asleep.
                holding.SetActive(false);
                UnityEngine.Object.DontDestroyOnLoad(holding);
                _attic = holding.transform;
            }
            return _attic;
        }
    }
}
