using System;
using System.Collections.Generic;
using Photon.Pun;
using Photon.Realtime;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace TrueFinalAscent;
using Player = Photon.Realtime.Player;

/// <summary>
/// Cactus Rain: the host measures a spot near a random upright player, a few tries a
/// frame, and broadcasts it; every machine then plants the cactus, which swells in.
/// Cacti of a stage left behind, or past the cap, shrink away once nobody stands near.
/// </summary>
internal static class FinalAscentCacti
{
    private const string Tag = "[FinalAscent]";

    // Where a cactus may stand: a ring around the chosen player, and only where the ground
    // is about as high as the player's own.
    private const float Nearest = 5f;        // metres from the player
    private const float Furthest = 75f;      // metres from the player
    private const float Above = 50f;         // the ground lifts no more than this above the player's own
    private const float Below = 50f;         // and sinks no more than this below it

    /// <summary>
    /// 0.64 allows ground up to about 50° off level (acos 0.64 ≈ 50.2°).
    /// </summary>
    private const float Flat = 0.64f;        // least normal.y of the ground a cactus stands on
    private const float Apart = 4f;          // least distance between two cacti
    private const float Room = 1.5f;         // metres a cactus keeps from a player's body
    private const float Keep = 2f;           // metres a cactus keeps from the kept bounds
    /// <summary>
    /// The stem radius is held between 0.25 and 0.8 m, whatever the size.
    /// </summary>
    private const float StemLeast = 0.25f; private const float StemMost = 0.8f;

    private const int Tries = 96;            // spots measured per cactus at most
    private const int TriesPerFrame = 24;    // ... and no more than this many per frame
    internal const int MostCacti = 220;      // standing at most

    // no more than this many wither per pass
    private const int WitherPerPass = 12;

    // the fruit: a tenth of the cacti that can bear one do, a tenth of those gold
    private const float FruitChance = 0.1f;
    /// <summary>
    /// Gold comes to 0.1 × 0.1 = 1% of the cacti that can bear fruit.
    /// </summary>
    private const float GoldShare = 0.1f;
    /// <summary>
    /// Also the gap between the stem and the clearance capsule in Stands.
    /// </summary>
    private const float FruitAfter = 0.2f;

    // The lean from the sky toward the ground normal, then a tilt off it from a random way
    // round, kept under the steepest angle allowed; balls stand on the normal with a wider tilt.
    private const float LeanLeast = 0.85f; private const float LeanMost = 1f;
    /// <summary>
    /// Ball lean is exactly 1: a ball's axis starts on the ground normal.
    /// </summary>
    private const float LeanLeastBall = 1f; private const float LeanMostBall = 1f;
    private const float TiltLeast = 6f; private const float TiltMost = 16f; private const float TiltMostBall = 22f;
    private const float SteepestTall = 35f; private const float SteepestBall = 60f;
    private const int Stride = 8;

    /// <summary>A hunt for a spot is under way, spread over the frames.</summary>
    internal static bool Busy
    {
        get { return _hunt != null; }
    }

    /// <summary>Cactus plants are queued for a later frame.</summary>
    internal static bool Pending
    {
        get { return _pending.Count > 0; }
    }

    /// <summary>Starts the hunt for one cactus's spot around the upright players.</summary>
    internal static void Sprout(List<Character> upright)
    {
        // Clears the tables first if the scene changed, dropping any hunt from the last one.
        SceneReset();
        if (_hunt != null || !FinalAscentCactusStock.Ready || upright == null || upright.Count == 0)
        {
            return;
        }

        List<GameObject> species = FinalAscentCactusStock.Templates;
        int kind = UnityEngine.Random.Range(0, species.Count);
        GameObject seed = species[kind];
        if (seed == null)
        {
            return;
        }
        Shape shape = ShapeOf(seed);
        // Species, size, pose, fruit and stage are fixed once here, so every try tests the same
        // cactus. The kept bounds are copied into a snapshot.
        Hunt hunt = new Hunt { Kind = (byte)kind, Yaw = UnityEngine.Random.Range(0f, 360f), Size = Size(seed.name), Lean = IsBall(seed.name) ? UnityEngine.Random.Range(LeanLeastBall, LeanMostBall) : UnityEngine.Random.Range(LeanLeast, LeanMost), Tilt = IsBall(seed.name) ? UnityEngine.Random.Range(0f, TiltMostBall) : UnityEngine.Random.Range(TiltLeast, TiltMost), TiltTurn = UnityEngine.Random.Range(0f, 360f), Steepest = IsBall(seed.name) ? SteepestBall : SteepestTall, Shape = shape, Fruit = shape.Fruity && UnityEngine.Random.value < FruitChance, Kept = new List<Bounds>(FinalAscentBounceShrooms.Keepers()), Stage = FinalAscentShroomReaper.StageKey() };
        for (int i = 0; i < upright.Count; i++)
        {
            // A missing player keeps its slot, marked absent, so People and Present stay
            // index-aligned. Positions stay as they were at the start for the whole hunt.
            hunt.People.Add(upright[i] != null ? upright[i].Center : Vector3.zero);
            hunt.Present.Add(upright[i] != null);
        }
        hunt.Dice = UnityEngine.Random.state;

        _hunt = hunt;
        // The first batch of tries runs this frame.
        Step();
    }

    internal static void Step()
    {
        Fruits();
        Hunt hunt = _hunt;
        if (hunt == null)
        {
            return;
        }
        // The hunt is taken off before anything else, so a guest drops it, and the host only puts
        // it back while tries remain.
        _hunt = null;
        if (!PhotonNetwork.IsMasterClient && PhotonNetwork.InRoom)
        {
            return; // a guest draws what the host tells
        }
        Vector3 spot = Vector3.zero;
        Vector3 up = Vector3.up;
        bool found = false;
        // The hunt carries its own random stream across frames. It is swapped in here and saved
        // back in the finally, even when Ground throws, so draws made elsewhere between frames
        // neither shift the hunt nor are shifted by it.
        UnityEngine.Random.State ambient = UnityEngine.Random.state;
        UnityEngine.Random.state = hunt.Dice;
        try
        {
            // At most 24 tries this frame and 96 in all, so a hunt spans at most four frames.
            int stop = Mathf.Min(hunt.Tried + TriesPerFrame, Tries);
            while (hunt.Tried < stop)
            {
                hunt.Tried++;
                if (Ground(hunt, out spot, out up))
                {
                    found = true;
                    break;
                }
            }
        }
        finally
        {
            hunt.Dice = UnityEngine.Random.state;
            UnityEngine.Random.state = ambient;
        }
        if (!found && hunt.Tried < Tries)
        {
            _hunt = hunt; // spots left to try - next frame
            return;
        }
        if (!found)
        {
            _misses++;
            // Equality warns once per streak of misses. The text's "twelve" follows WitherPerPass.
            if (_misses == WitherPerPass)
            {
                Plugin.Log.LogWarning("[FinalAscent] Cactus Rain: no spot for a cactus found twelve times in a row.");
            }
            return;
        }
        _misses = 0;

        int id = FinalAscentShroomReaper.Ids(1);
        FinalAscentWeatherApi.Deed("cactusrain", 236, 1f);
        if (hunt.Fruit)
        {
            // Ripe 1.6 s after planting on the host (1.4 + FruitAfter).
            _fruitDue[id] = UnityEngine.Time.time + 1.4f + FruitAfter;
        }

        // Eight floats per cactus, in this order: position, yaw, size, up. Plant reads and CatchUp
        // writes the same layout.
        float[] spots = new float[] { spot.x, spot.y, spot.z, hunt.Yaw, hunt.Size, up.x, up.y, up.z };
        byte[] kinds = new byte[] { hunt.Kind };
        int[] ids = new int[] { id };
        int[] stages = new int[] { hunt.Stage };

        // When nothing goes out, the host plants it here itself.
        if (!FinalAscentShroomReaper.Broadcast("RPC_FinalAscentCacti", new object[] { spots, kinds, ids, stages }))
        {
            Plant(spots, kinds, ids, stages);
        }
    }

    /// <summary>One try at a spot around a random present player: ground level enough and
    /// near the player's height, clear of other cacti, players and kept bounds, with room
    /// for the stem, the height and the arms.</summary>
    private static bool Ground(Hunt hunt, out Vector3 spot, out Vector3 up)
    {
        spot = Vector3.zero;
        up = Vector3.up;

        // a random player
        List<Vector3> all = hunt.People;
        int pick = UnityEngine.Random.Range(0, all.Count);
        // A try on an absent player still counts against Tries.
        if (!hunt.Present[pick])
        {
            return false;
        }
        Vector3 at = all[pick];
        float around = UnityEngine.Random.Range(0f, Mathf.PI * 2f);
        // The square root of a uniform draw over the squared radii spreads spots evenly over the
        // ring's area rather than bunching them at the inner edge. Half fall beyond about 53 m,
        // since sqrt((25 + 5625) / 2) ≈ 53.2.
        float reach = Mathf.Sqrt(UnityEngine.Random.Range(Nearest * Nearest, Furthest * Furthest));
        float x = at.x + Mathf.Cos(around) * reach;
        float z = at.z + Mathf.Sin(around) * reach;

        // count the players whose ring holds the spot
        int companions = 0;
        for (int i = 0; i < all.Count; i++)
        {
            if (!hunt.Present[i])
            {
                continue;
            }
            float dx = all[i].x - x;
            float dz = all[i].z - z;
            float d = dx * dx + dz * dz;
            if (d < Nearest * Nearest)
            {
                return false; // never within Nearest of any player
            }
            if (d <= Furthest * Furthest)
            {
                companions++;
            }
        }
        // A spot within reach of k players is kept with odds 1/k, e.g. 1/3 for three, since such a
        // spot can be drawn from the ring of any of them.
        if (companions > 1 && UnityEngine.Random.value * companions > 1f)
        {
            return false; // the more players around a spot, the likelier it is thrown back
        }

        // cast down from above the highest ground allowed
        if (!FinalAscentBounceShrooms.Floor(new Vector3(x, at.y + Above + 2f, z), 104f, out RaycastHit hit) || hit.normal.y < Flat)
        {
            return false;
        }
        float lift = hit.point.y - at.y;
        if (lift > Above || lift < -Below)
        {
            return false;
        }

        Shape shape = hunt.Shape;
        float size = hunt.Size;
        float stem = Mathf.Clamp(shape.Stem * size, StemLeast, StemMost);
        Vector3 axis = Tilted(Vector3.Slerp(Vector3.up, hit.normal, hunt.Lean).normalized, hunt);
        // across is the cosine between the axis and the ground normal, floored at 0.1.
        float across = Mathf.Clamp(Vector3.Dot(axis, hit.normal), 0.1f, 1f);
        // The base sinks along the axis by stem * tan(angle), so the rim of a leaning stem of that
        // radius reaches the slope. At 30° off the normal with a 0.5 m stem it sinks 0.5 * 0.577 ≈
        // 0.29 m. The 0.1 floor on across caps tan at about 9.95.
        Vector3 at2 = hit.point - axis * (stem * Mathf.Sqrt(1f - across * across) / across);
        float wide = shape.Widest * size;
        float high = shape.High * size;
        float low = shape.Low * size;

        if (Crowded(at2, wide) || NearPeople(at2, wide, low, high, hunt) || NearKept(at2, wide, low, high, hunt.Kept))
        {
            return false;
        }
        if (!Stands(at2, stem, axis) || !Fits(at2, high, axis))
        {
            return false;
        }
        if (!ArmsFree(at2, hunt, axis))
        {
            return false;
        }

        spot = at2;
        up = axis;
        return true;
    }

    private static bool Crowded(Vector3 at, float wide)
    {
        for (int i = 0; i < _standing.Count; i++)
        {
            Standing one = _standing[i];
            if (one.Gone)
            {
                continue;
            }
            // Two cacti keep at least 4 m apart, or the mean of their widths when that is larger:
            // widths 6 and 10 need 8 m.
            float need = Mathf.Max(Apart, (wide + one.Wide) * 0.5f);
            float dx = one.Where.x - at.x;
            float dz = one.Where.z - at.z;
            // Cacti more than 20 m apart in height do not crowd each other, so levels stacked
            // above one another fill separately.
            if (dx * dx + dz * dz < need * need && Mathf.Abs(one.Where.y - at.y) < 20f)
            {
                return true;
            }
        }
        return false;
    }

    private static bool NearPeople(Vector3 at, float wide, float bottom, float top, Hunt hunt)
    {
        float room = wide + Room;
        for (int i = 0; i < hunt.People.Count; i++)
        {
            if (!hunt.Present[i])
            {
                continue;
            }
            Vector3 who = hunt.People[i];
            // Players outside the cactus's height band, widened by 1 m each way, are not in its
            // way.
            if (who.y < at.y + bottom - 1f || who.y > at.y + top + 1f)
            {
                continue;
            }
            float dx = who.x - at.x;
            float dz = who.z - at.z;
            if (dx * dx + dz * dz < room * room)
            {
                return true;
            }
        }
        return false;
    }

    private static bool NearKept(Vector3 at, float wide, float bottom, float top, List<Bounds> kept)
    {
        float room = wide + Keep;
        for (int i = 0; i < kept.Count; i++)
        {
            Bounds box = kept[i];
            // Boxes wholly above or below the cactus's height, with Keep to spare, are passed
            // over.
            if (box.max.y < at.y + bottom - Keep || box.min.y > at.y + top + Keep)
            {
                continue;
            }
            // Horizontal distance from the spot to the box. It is zero on each axis where the spot
            // lies within the box's span.
            float dx = Mathf.Max(box.min.x - at.x, Mathf.Max(0f, at.x - box.max.x));
            float dz = Mathf.Max(box.min.z - at.z, Mathf.Max(0f, at.z - box.max.z));
            if (dx * dx + dz * dz < room * room)
            {
                return true;
            }
        }
        return false;
    }

    /// <summary>True when the capsule along the axis, from just above the stem up 2.5 m,
    /// meets nothing of the map but rock.</summary>
    private static bool Stands(Vector3 at, float stem, Vector3 axis)
    {
        // The capsule begins FruitAfter (0.2 m) past the stem length and takes the stem as its
        // radius. Only the first 32 colliders found are looked at.
        Vector3 low = at + axis * (stem + FruitAfter);
        Vector3 high = at + axis * (stem + 2.5f);
        int n = Physics.OverlapCapsuleNonAlloc(low, high, stem, _near, HelperFunctions.MapMask, QueryTriggerInteraction.Ignore);
        for (int i = 0; i < n; i++)
        {
            if (_near[i] != null && !FinalAscentBounceShrooms.Rock(_near[i]))
            {
                return false;
            }
        }
        return true;
    }

    /// <summary>True when nothing of the terrain lies along the axis up to the cactus's
    /// full height, back faces included.</summary>
    private static bool Fits(Vector3 at, float top, Vector3 axis)
    {
        bool both = Physics.queriesHitBackfaces;
        // queriesHitBackfaces is global to physics. It is set for this one ray and restored in the
        // finally even when the cast throws. Back faces let a ray that starts inside a mesh still
        // report it.
        Physics.queriesHitBackfaces = true;
        try
        {
            // Starting 0.3 m up the axis keeps the ground under the base from counting. The length
            // never drops under 0.1 m.
            return !Physics.Raycast(at + axis * 0.3f, axis, Mathf.Max(top - 0.3f, 0.1f), HelperFunctions.terrainMapMask, QueryTriggerInteraction.Ignore);
        }
        finally
        {
            Physics.queriesHitBackfaces = both;
        }
    }

    /// <summary>True when no segment of the spine, posed and sized at the spot, cuts
    /// the terrain.</summary>
    private static bool ArmsFree(Vector3 at, Hunt hunt, Vector3 axis)
    {
        List<Vector3> spine = hunt.Shape.Spine;
        if (spine.Count < 2)
        {
            return true;
        }
        Quaternion pose = Pose(axis, hunt.Yaw);
        Vector3 a = at + pose * (spine[0] * hunt.Size);
        for (int i = 1; i < spine.Count; i++)
        {
            Vector3 b = at + pose * (spine[i] * hunt.Size);
            if (Physics.Linecast(a, b, HelperFunctions.terrainMapMask, QueryTriggerInteraction.Ignore))
            {
                return false;
            }
            a = b;
        }
        return true;
    }

    /// <summary>How big it grows, beyond the species' own scale: a ball 1.5 to 3.5 times,
    /// the rest 1 to 2 times, most of them near the small end.</summary>
    private static float Size(string name)
    {
        bool ball = name.IndexOf("Ball", StringComparison.OrdinalIgnoreCase) >= 0;
        // Room's 1.5 doubles as the ball's least size.
        float least = ball ? Room : 1f;
        float most = ball ? 2f : 1f;
        // Cubing the draw piles sizes near the small end. A middle draw of 0.5 gives 0.125, so
        // 1.75 for a ball and 1.125 for the rest.
        return least + most * Mathf.Pow(UnityEngine.Random.value, 3f);
    }

    private static bool IsBall(string name)
    {
        return name.IndexOf("Ball", StringComparison.OrdinalIgnoreCase) >= 0;
    }

    /// <summary>The axis tilted by the hunt's tilt about a level axis a random way round,
    /// kept within the steepest angle off the upright.</summary>
    private static Vector3 Tilted(Vector3 axis, Hunt hunt)
    {
        float round = hunt.TiltTurn * Mathf.Deg2Rad;
        Vector3 side = new Vector3(Mathf.Cos(round), 0f, Mathf.Sin(round));
        Vector3 leaned = Quaternion.AngleAxis(hunt.Tilt, side) * axis;
        if (Vector3.Angle(Vector3.up, leaned) > hunt.Steepest)
        {
            // With a zero magnitude step, this swings up toward the tilted axis by exactly
            // Steepest degrees, leaving it on the edge of the allowed cone.
            leaned = Vector3.RotateTowards(Vector3.up, leaned, hunt.Steepest * Mathf.Deg2Rad, 0f);
        }
        return leaned.normalized;
    }

    /// <summary>The rotation that stands a plant along the axis, turned by its yaw.</summary>
    private static Quaternion Pose(Vector3 axis, float yaw)
    {
        // A near-zero axis stands upright instead of giving an undefined rotation.
        if (axis.sqrMagnitude < 0.01f)
        {
            axis = Vector3.up;
        }
        // The yaw turns the plant about its own up first. The result is then stood along the axis.
        return Quaternion.FromToRotation(Vector3.up, axis.normalized) * Quaternion.Euler(0f, yaw, 0f);
    }

    /// <summary>What a species is shaped like - its outline, its stem, where its spine
    /// runs and whether it can bear fruit - measured once per species.</summary>
    private static Shape ShapeOf(GameObject seed)
    {
        // Shapes are cached per template object, so the measuring runs once per species.
        if (_shapes.TryGetValue(seed, out Shape shape))
        {
            return shape;
        }
        shape = new Shape();
        FinalAscentShroomTreeData.Outline box = FinalAscentCactusStock.OutlineOf(seed);
        if (box != null)
        {
            shape.Low = box.Low;
            shape.High = box.High;
            shape.Widest = box.Widest;
            // This needs at least two rings. The stem is the wider of the first two.
            shape.Stem = Mathf.Max(box.Rings[0], box.Rings[1]);
        }
        Transform spine = seed.transform.Find("Spine");
        if (spine != null)
        {
            for (int i = 0; i < spine.childCount; i++)
            {
                // Spine points are kept in the template's local space, in child order. ArmsFree
                // joins them in that order.
                shape.Spine.Add(seed.transform.InverseTransformPoint(spine.GetChild(i).position));
            }
        }
        shape.Fruity = FruitSpots(seed.transform).Count > 0;
        _shapes[seed] = shape;
        return shape;
    }

    private static List<Transform> FruitSpots(Transform root)
    {
        List<Transform> spots = new List<Transform>();
        for (int i = 0; i < root.childCount; i++)
        {
            Transform child = root.GetChild(i);
            // "SpawnPoints" must be tested before "SpawnPoint", its prefix, or a whole group would
            // be taken as a single spot.
            if (child.name.StartsWith("SpawnPoints", StringComparison.Ordinal))
            {
                for (int j = 0; j < child.childCount; j++)
                {
                    spots.Add(child.GetChild(j));
                }
            }
            else if (child.name.StartsWith("SpawnPoint", StringComparison.Ordinal))
            {
                spots.Add(child);
            }
        }
        return spots;
    }

    /// <summary>Grown cacti with a prickly pear due bear it, host only.</summary>
    private static void Fruits()
    {
        if (_fruitDue.Count == 0)
        {
            return;
        }
        // Only the host spawns fruit. A guest forgets anything due, so entries never pile up.
        if (PhotonNetwork.InRoom && !PhotonNetwork.IsMasterClient)
        {
            _fruitDue.Clear();
            return;
        }
        // The ripe ids are gathered first, as the dictionary cannot change while it is enumerated.
        List<int> grown = null;
        foreach (KeyValuePair<int, float> due in _fruitDue)
        {
            if (UnityEngine.Time.time >= due.Value)
            {
                (grown ??= new List<int>()).Add(due.Key);
            }
        }
        if (grown == null)
        {
            return;
        }
        foreach (int id in grown)
        {
            _fruitDue.Remove(id);
            if (_standingIds.TryGetValue(id, out Standing one) && !one.Gone && one.Body != null)
            {
                Bear(one);
            }
        }
    }

    private static void Bear(Standing one)
    {
        List<Transform> spots = FruitSpots(one.Body.transform);
        if (spots.Count == 0 || !PhotonNetwork.InRoom)
        {
            return;
        }
        Transform at = spots[UnityEngine.Random.Range(0, spots.Count)];
        string berry = UnityEngine.Random.value < GoldShare ? "Prickleberry_Gold" : "Prickleberry_Red";
        try
        {
            GameObject fruit = PhotonNetwork.InstantiateItemRoom(berry, at.position, Quaternion.identity, true);
            Item item = fruit != null ? fruit.GetComponent<Item>() : null;
            if (item == null)
            {
                return; // the prefab did not resolve
            }
            fruit.transform.rotation = at.rotation;
            fruit.transform.Rotate(Vector3.up, UnityEngine.Random.Range(0f, 360f), Space.Self);
            // Kinematic on every machine, so the pear hangs where it grew instead of falling.
            item.SetKinematicNetworked(true, fruit.transform.position, fruit.transform.rotation);
            // Kept under the cactus id, so the cactus can take the pear with it when it withers.
            _fruits[one.Id] = item;
        }
        catch (Exception e)
        {
            Plugin.Log.LogWarning("[FinalAscent] Cactus Rain: prickleberry did not grow (" + e.Message + ").");
        }
    }

    /// <summary>A withering cactus takes its prickly pear with it, as long as the pear
    /// still hangs there untouched.</summary>
    private static void DropFruit(int id)
    {
        if (!_fruits.TryGetValue(id, out Item item))
        {
            return;
        }
        _fruits.Remove(id);
        // A pear that was picked up or knocked loose stays in the world. Its entry is gone either
        // way.
        if (item != null && item.itemState == ItemState.Ground && item.holderCharacter == null && item.rig != null && item.rig.isKinematic && item.gameObject.activeInHierarchy)
        {
            PhotonNetwork.Destroy(item.gameObject);
        }
    }

    /// <summary>The broadcast handler - every machine, host too, plants the cacti sent.</summary>
    internal static void Plant(float[] spots, byte[] kinds, int[] ids, int[] stages)
    {
        if (spots == null || kinds == null || ids == null || stages == null)
        {
            return;
        }
        // Arrays of differing lengths plant only as many as the shortest allows. A trailing
        // partial group of floats is ignored.
        int n = Mathf.Min(Mathf.Min(spots.Length / 8, kinds.Length), Mathf.Min(ids.Length, stages.Length));
        for (int i = 0; i < n; i++)
        {
            int at = i * 8;
            PlantOne(new Vector3(spots[at], spots[at + 1], spots[at + 2]), kinds[i], spots[at + 3], spots[at + 4], new Vector3(spots[at + 5], spots[at + 6], spots[at + 7]), ids[i], stages[i]);
        }
    }

    private static void PlantOne(Vector3 where, byte kind, float yaw, float size, Vector3 up, int id, int stage)
    {
        SceneReset();
        // An id already standing or queued is ignored, so the same cactus arriving twice plants
        // once.
        if (_standingIds.ContainsKey(id) || _pending.Exists(p => p.Id == id))
        {
            return;
        }
        // A client that just arrived queues what it is sent. Flush plants it a few per frame.
        if (!_draining && FinalAscentCatchUp.JustArrived)
        {
            _pending.Add(new Sprouting { Where = where, Up = up, Kind = kind, Yaw = yaw, Size = size, Id = id, Stage = stage });
            FinalAscentShroomReaper.Wake();
            return;
        }
        if (!FinalAscentCactusStock.Ready)
        {
            // When the stock has failed, the plant is dropped rather than queued.
            if (!FinalAscentCactusStock.Failed)
            {
                _pending.Add(new Sprouting { Where = where, Up = up, Kind = kind, Yaw = yaw, Size = size, Id = id, Stage = stage });
                FinalAscentCactusStock.Warm();
                FinalAscentShroomReaper.Wake();
            }
            return;
        }
        List<GameObject> species = FinalAscentCactusStock.Templates;
        // A kind this machine does not have falls back to the first species.
        GameObject seed = species[kind < species.Count ? kind : 0];
        if (seed == null)
        {
            return;
        }

        // made under the inactive attic, then moved into the active scene
        GameObject body = UnityEngine.Object.Instantiate(seed, Attic(), false);
        body.name = seed.name;
        body.transform.SetParent(null, false);
        SceneManager.MoveGameObjectToScene(body, SceneManager.GetActiveScene());
        body.transform.SetPositionAndRotation(where, Pose(up, yaw));
        // Its scale is the template's own times the drawn size.
        body.transform.localScale = seed.transform.localScale * size;
        body.AddComponent<FinalAscentShroomGrow>(); // the swell
        body.SetActive(true);

        Standing one = new Standing { Id = id, Stage = stage, Where = where, Up = up, Kind = kind, Yaw = yaw, Size = size, Body = body, Wide = ShapeOf(seed).Widest * size };
        _standing.Add(one);
        _standingIds[id] = one;
        FinalAscentShroomReaper.Wake();
    }

    /// <summary>Plants a few queued cacti per frame rather than all in one frame.</summary>
    internal static void Flush()
    {
        // Nothing drains until the stock is ready.
        if (_pending.Count == 0 || !FinalAscentCactusStock.Ready)
        {
            return;
        }
        int count = Mathf.Min(FlushPerFrame, _pending.Count);
        _due.Clear();
        // The batch leaves _pending before it is planted. PlantOne skips any id it still finds in
        // _pending, so a queued cactus left there would refuse itself.
        _due.AddRange(_pending.GetRange(0, count));
        _pending.RemoveRange(0, count);
        // While draining, PlantOne plants even for a client that just arrived, instead of queueing
        // the same cactus again.
        _draining = true;
        try
        {
            foreach (Sprouting one in _due)
            {
                PlantOne(one.Where, one.Kind, one.Yaw, one.Size, one.Up, one.Id, one.Stage);
            }
        }
        finally
        {
            _draining = false;
            _due.Clear();
        }
    }

    internal static void Reap(int stage, List<Vector3> people)
    {
        _doomed.Clear();
        int held = 0;
        int old = 0;
        for (int i = 0; i < _standing.Count; i++)
        {
            Standing one = _standing[i];
            // Picked is cleared for every cactus first, as it only marks this pass's choices.
            one.Picked = false;
            if (one.Gone || one.Body == null)
            {
                continue;
            }
            held++;
            if (!FinalAscentShroomReaper.Left(one.Stage, stage))
            {
                continue; // still on the stage it grew on
            }
            old++;
            if (_doomed.Count < WitherPerPass && FinalAscentShroomReaper.Far(one.Where, people))
            {
                one.Picked = true;
                _doomed.Add(one.Id);
            }
        }

        // cap: shrink the oldest away until only MostCacti stand (this pass drops its
        // share, later passes the rest)
        {
            // The ones already doomed by the stage sweep count toward the cap: 230 live with 4
            // doomed leaves 6 over.
            int over = held - _doomed.Count - MostCacti;
            // _standing is in planting order, so the oldest are taken first. The pass still takes
            // no more than WitherPerPass in all.
            for (int i = 0; i < _standing.Count && over > 0 && _doomed.Count < WitherPerPass; i++)
            {
                Standing one = _standing[i];
                if (one.Picked || one.Gone || one.Body == null)
                {
                    continue;
                }
                if (!FinalAscentShroomReaper.Far(one.Where, people))
                {
                    continue; // a cactus never withers close to a player
                }
                one.Picked = true;
                _doomed.Add(one.Id);
                over--;

                if (!_toldCap)
                {
                    _toldCap = true;
                    Plugin.Log.LogInfo($"{Tag} Cactus Rain: cap of {MostCacti} cacti reached - from now on " +
                        $"the oldest shrink away (never closer than {40f:0} m to a player).");
                }
            }
        }
        // Announced once per stage.
        if (old > 0 && _toldStage != stage)
        {
            _toldStage = stage;
            Plugin.Log.LogInfo($"{Tag} Cactus Rain: stage left - {old} cacti of the old stage shrink away, " +
                $"as soon as nobody stands closer than {40f:0} m.");
        }
        if (_doomed.Count == 0)
        {
            return;
        }
        int[] doomed = _doomed.ToArray();
        for (int i = 0; i < doomed.Length; i++)
        {
            // The pear stops being due, and a hanging one goes with its cactus before the removal
            // is sent.
            _fruitDue.Remove(doomed[i]);
            DropFruit(doomed[i]);
        }
        if (!FinalAscentShroomReaper.Broadcast("RPC_FinalAscentCactiGone", new object[] { doomed }))
        {
            Uproot(doomed);
        }
    }

    internal static void Uproot(int[] ids)
    {
        if (ids == null)
        {
            return;
        }
        for (int i = 0; i < ids.Length; i++)
        {
            if (_standingIds.TryGetValue(ids[i], out Standing one))
            {
                if (!one.Gone)
                {
                    // It is marked Gone at once, so Crowded, the cap and CatchUp skip it while it
                    // shrinks. Prune then drops it from the tables.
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
                continue;
            }
            // An id not standing here may still be queued. Removing it keeps a cactus already gone
            // elsewhere from sprouting later.
            _pending.RemoveAll(p => p.Id == ids[i]); // never sprouted here - keep it out
        }
    }

    /// <summary>Everything standing, sent to a client who just arrived - same count, same ids,
    /// as Plant would give.</summary>
    internal static int CatchUp(PhotonView via, Player to)
    {
        SceneReset();
        List<float> spots = new List<float>();
        List<byte> kinds = new List<byte>();
        List<int> ids = new List<int>();
        List<int> stages = new List<int>();
        foreach (Standing one in _standing)
        {
            if (one.Gone || one.Body == null)
            {
                continue;
            }
            spots.Add(one.Where.x);
            spots.Add(one.Where.y);
            spots.Add(one.Where.z);
            spots.Add(one.Yaw);
            spots.Add(one.Size);
            spots.Add(one.Up.x);
            spots.Add(one.Up.y);
            spots.Add(one.Up.z);
            kinds.Add(one.Kind);
            ids.Add(one.Id);
            stages.Add(one.Stage);
        }
        // Nothing is sent when nothing stands.
        if (ids.Count > 0)
        {
            via.RPC("RPC_FinalAscentCacti", to, new object[] { spots.ToArray(), kinds.ToArray(), ids.ToArray(), stages.ToArray() });
        }
        return ids.Count;
    }

    /// <summary>Drops the cacti that are gone from the tables.</summary>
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
                _fruits.Remove(one.Id);
                continue;
            }
            // The list is compacted in place, keeping planting order, which the cap relies on to
            // take the oldest first.
            _standing[kept++] = one;
        }
        if (kept < _standing.Count)
        {
            _standing.RemoveRange(kept, _standing.Count - kept);
        }
    }

    /// <summary>A new scene starts with empty tables, and every cactus from the last one goes.</summary>
    private static void SceneReset()
    {
        // The handle tells a newly loaded scene apart from the last one.
        int scene = (int)SceneManager.GetActiveScene().handle;
        if (scene == _sceneKey)
        {
            return;
        }
        _sceneKey = scene;
        foreach (Standing one in _standing)
        {
            if (one.Body != null)
            {
                UnityEngine.Object.Destroy(one.Body);
            }
        }
        _standing.Clear();
        _standingIds.Clear();
        _pending.Clear();
        _fruitDue.Clear();
        _fruits.Clear();
        _hunt = null;
        _toldCap = false;
        _toldStage = -1;
    }

    private static Transform Attic()
    {
        if (_attic == null)
        {
            GameObject room = new GameObject("FA_CactusNursery");
            room.SetActive(false);
            // The attic survives scene loads, so it is made once.
            UnityEngine.Object.DontDestroyOnLoad(room);
            _attic = room.transform;
        }
        return _attic;
    }

    private static readonly List<Sprouting> _pending = new List<Sprouting>();
    private static readonly List<Standing> _standing = new List<Standing>();
    private static readonly Dictionary<int, Standing> _standingIds = new Dictionary<int, Standing>();
    private static readonly List<int> _doomed = new List<int>();
    private static readonly Dictionary<GameObject, Shape> _shapes = new Dictionary<GameObject, Shape>();
    private static readonly Collider[] _near = new Collider[32];

    // grown cacti with their prickly pear due, and the pears standing
    private static readonly Dictionary<int, float> _fruitDue = new Dictionary<int, float>();
    private static readonly Dictionary<int, Item> _fruits = new Dictionary<int, Item>();
    private static int _toldStage = -1; // last stage the old-stage withering announced itself for - -1 is none

    /// <summary>A cactus as planted.</summary>
    private sealed class Standing
    {
        internal int Id;
        internal int Stage;         // the stage this cactus grew on - the old stage's shrink away when it leaves
        internal Vector3 Where;
        internal Vector3 Up;
        internal byte Kind;
        internal float Yaw;
        internal float Size;
        internal float Wide;        // its widest part at this size - another plant keeps its distance from it
        internal GameObject Body;
        internal bool Gone;
        internal bool Picked;
    }

    /// <summary>A species to seed: how tall it is, how wide, how big its stem
    /// is, and where its spine runs.</summary>
    private sealed class Shape
    {
        internal float Low;
        internal float High = 1f;
        internal float Widest;
        internal float Stem;
        internal bool Fruity;
        internal readonly List<Vector3> Spine = new List<Vector3>();
    }

    private sealed class Hunt
    {
        internal byte Kind;
        internal float Yaw;
        internal float Size;
        internal float Lean;
        internal float Tilt;
        internal float TiltTurn;
        internal float Steepest;
        internal Shape Shape;
        internal bool Fruit;
        internal List<Bounds> Kept;
        internal int Stage;
        internal readonly List<Vector3> People = new List<Vector3>();
        internal readonly List<bool> Present = new List<bool>();
        internal UnityEngine.Random.State Dice;
        internal int Tried;
    }

    private struct Sprouting
    {
        internal Vector3 Where;
        internal Vector3 Up;
        internal byte Kind;
        internal float Yaw;
        internal float Size;
        internal int Id;
        internal int Stage;
    }

    // the drain's own worklist, rebuilt each Flush
    private static readonly List<Sprouting> _due = new List<Sprouting>();
    private const int FlushPerFrame = 10;
    private static bool _draining;
    private static Hunt _hunt;
    private static Transform _attic;
    private static int _misses;
    private static int _sceneKey;
    private static bool _toldCap;
}
