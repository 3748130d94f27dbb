using System;
using System.Collections.Generic;
using System.Globalization;
using ExitGames.Client.Photon;
using HarmonyLib;
using Photon.Pun;
using Photon.Realtime;
using UnityEngine;
using UnityEngine.SceneManagement;
using Zorro.Core;

namespace TrueFinalAscent;

// The High Noon event: once the rain has ended, the chosen stage gets the Mesa
// paint, every few luggage on it hold dynamite instead of loot, and the
// following ball phase runs faster at a lower stamina cost.
internal sealed class FinalAscentHighNoon : MonoBehaviour
{
    private const string Tag = "[FinalAscent] High Noon:";
    private static FinalAscentHighNoon _instance;
    private static bool _boosted;
    private static State _mine;
    private static State _offline;
    private static string _rawSeen;
    private static State _roomSeen;

    /// <summary>
    /// Paint and rigging go live PaintLead seconds before the echo wait ends. With a start of 100,
    /// they go live at 102.
    /// </summary>
    private const float PaintLead = 1f;
    // Ball speed and stamina factors while the boost is on.
    private const float BallSpeed = 2f;
    private const float BallStamina = 0.7f;
    // How long the master trusts its own written state over the room property.
    private const float EchoWait = 3f;
    internal const string RoomKey = "APXENC";

    private struct State
    {
        internal bool Any;
        internal int Stage;
        internal double Start;
        internal bool Ball;
        internal ApoLevel Level;
    }

    /// <summary>
    /// int.MinValue never matches a builder key or a vanilla key.
    /// </summary>
    internal const int NoStage = int.MinValue;
    // Vanilla segments get keys above the builder's stage keys.
    private const int VanillaKeys = 100000;
    private static int _rigStage = NoStage;
    private static int _rigEvery;
    private static float _pendingUntil = -1f;
    private static readonly HashSet<Luggage> Rigged = new();
    private static UnityEngine.GameObject _bomb;

    /// <summary>
    /// By level, every 4th, 3rd, 2nd or 2nd luggage is rigged.
    /// </summary>
    private static int RigEvery => (int)FinalAscentFierce.Pick(Level, 4f, 3f, 2f, 2f);

    internal static ApoLevel Level
    {
        get
        {
            State now = Current();
            // Without a state, or with level Off, the level of "cactusrain" is used.
            return !now.Any || now.Level == ApoLevel.Off ? FinalAscentFierce.LevelOf("cactusrain") : now.Level;
        }
    }

    internal static float BallPace => _boosted ? BallSpeed : 1f;

    internal static float BallDrain => _boosted ? BallStamina : 1f;

    internal static bool OwnsBalls { get; private set; }

    internal static void Install()
    {
        if (_instance != null)
        {
            return;
        }

        GameObject holder = new("FA_HighNoon");
        // Kept across scenes, and every active scene change resets the event's local state.
        DontDestroyOnLoad(holder);
        _instance = holder.AddComponent<FinalAscentHighNoon>();
        // Install returns early once an instance exists, so this handler is added only once.
        SceneManager.activeSceneChanged += (_, _) => Forget();
    }

    private static void Forget()
    {
        FinalAscentHighNoonPaint.Drop();
        Rigged.Clear();
        FinalAscentHighNoonBlast.Forget();
        _rigStage = NoStage;
        _rigEvery = 0;
        _boosted = false;
        OwnsBalls = false;
        _offline = default;
    }

    private void Update()
    {
        State now = Current();
        int stage = StageNow();
        // The event applies only while the current stage is the one the state names.
        bool inRun = now.Any && stage != NoStage && now.Stage == stage && FinalAscentPlace.InRun();
        bool live = inRun && FinalAscentWeatherCycle.Reached(FinalAscentBallMode.Now, now.Start + EchoWait - PaintLead);
        // The boost only applies to the ball phase this state was written for.
        OwnsBalls = now.Any && now.Ball && !FinalAscentBallMode.Over && FinalAscentBallMode.Read(out double start, out _) && start == now.Start;
        _boosted = OwnsBalls && FinalAscentBallMode.Current == FinalAscentBallMode.Stage.Balls;
        // Outside the run the paint gets NoStage, and rigging is cleared until the event is live.
        FinalAscentHighNoonPaint.Tick(inRun ? stage : NoStage, live);
        Rig(live ? stage : NoStage);
        FinalAscentHighNoonBlast.Tick();
        FinalAscentHighNoonWeeds.Tick();
    }

    // The current stage key: the builder's stage, or the vanilla segment
    // offset by VanillaKeys.
    internal static int StageNow()
    {
        if (Singleton<MapHandler>.Instance == null)
        {
            return NoStage;
        }

        if (!FinalAscent.Active)
        {
            // Vanilla segment 2 gives key 100002.
            return VanillaKeys + (int)MapHandler.CurrentSegmentNumber;
        }

        if (!FinalAscentBuilder.Ready)
        {
            return NoStage;
        }

        int crossing = FinalAscentRoom.Stage;
        // A negative crossing stage means none, so the current stage's key is used.
        return crossing < 0 ? FinalAscentSegments.KeyOf(FinalAscentSegments.CurrentStage) : crossing;
    }

    // The root object of a stage key, or null when unknown.
    internal static GameObject RootOf(int key)
    {
        if (key == NoStage)
        {
            return null;
        }

        if (key >= VanillaKeys)
        {
            MapHandler maps = Singleton<MapHandler>.Instance;
            int index = key - VanillaKeys;
            // Bounds are checked, because a key may name a segment that does not exist.
            return maps != null && maps.segments != null && index >= 0 && index < maps.segments.Length
                ? maps.segments[index].segmentParent
                : null;
        }

        foreach (FinalAscentStage stage in FinalAscentSegments.AllStages())
        {
            if (FinalAscentSegments.KeyOf(stage) == key)
            {
                return stage.Root;
            }
        }

        return null;
    }

    // Offline the locally written state; in a room the room property, except
    // on the master while its own write is still on its way.
    private static State Current()
    {
        if (!PhotonNetwork.InRoom || PhotonNetwork.CurrentRoom == null)
        {
            return _offline;
        }

        // The room property may not yet reflect the master's own write, so the master trusts its
        // own state for EchoWait seconds.
        if (_pendingUntil > Time.unscaledTime && PhotonNetwork.IsMasterClient)
        {
            return _mine;
        }

        Hashtable props = PhotonNetwork.CurrentRoom.CustomProperties;
        string raw = props != null && props.TryGetValue(RoomKey, out object value) ? value as string : null;
        // Parses only when the string changed.
        if (raw == _rawSeen)
        {
            return _roomSeen;
        }

        _rawSeen = raw;
        _roomSeen = Parse(raw);
        return _roomSeen;
    }

    private static State Parse(string raw)
    {
        if (string.IsNullOrEmpty(raw))
        {
            return default;
        }

        // Format: stage|start|ball[|level]; without a valid level it stays Zero.
        string[] parts = raw.Split('|');
        CultureInfo inv = CultureInfo.InvariantCulture;
        if (parts.Length < 3 || !int.TryParse(parts[0], NumberStyles.Integer, inv, out int stage) || !double.TryParse(parts[1], NumberStyles.Float, inv, out double start))
        {
            return default;
        }

        bool ball = parts[2] == "1";
        // A level outside 1 to 5 is ignored, so Level falls back to the "cactusrain" level.
        if (parts.Length > 3 && int.TryParse(parts[3], NumberStyles.Integer, inv, out int level) && level >= 1 && level <= 5)
        {
            return new State { Any = true, Stage = stage, Start = start, Ball = ball, Level = (ApoLevel)level };
        }

        return new State { Any = true, Stage = stage, Start = start, Ball = ball };
    }

    // Called when the rain ends: the master (or an offline player) decides the
    // stage and start and shares them through the room property.
    internal static void RainEnded(double ballStart, bool skipped, ApoLevel level)
    {
        // Only the master or an offline player decides, so clients never write competing states.
        if (PhotonNetwork.InRoom && !PhotonNetwork.IsMasterClient)
        {
            return;
        }

        // A negative ballStart means no ball phase was engaged. The event then needs Whole mode
        // and a running run, and it starts now.
        bool engaged = ballStart >= 0;
        double start = ballStart;
        if (!engaged)
        {
            if (skipped || !FinalAscentBallMode.Whole || !FinalAscentPlace.InRun() || FinalAscentWeatherCycle.RunOver)
            {
                Plugin.Log.LogInfo($"{Tag} no ball phase follows - no Mesa paint, no rigged luggage.");
                return;
            }

            start = FinalAscentBallMode.Now;
        }

        int key = StageNow();
        if (key == NoStage)
        {
            Plugin.Log.LogInfo($"{Tag} no stage known - no Mesa paint, no rigged luggage.");
            return;
        }

        State chosen = new()
        {
            Any = true,
            Stage = key,
            Start = start,
            Ball = engaged,
            Level = level
        };
        if (!PhotonNetwork.InRoom || PhotonNetwork.CurrentRoom == null)
        {
            _offline = chosen;
        }
        else
        {
            _mine = chosen;
            _pendingUntil = Time.unscaledTime + EchoWait;
            CultureInfo inv = CultureInfo.InvariantCulture;
            // "R" round-trips the double, so the exact start == now.Start test in Update holds on
            // every client. Example: "7|123.5|1|3".
            string raw = key.ToString(inv) + "|" + start.ToString("R", inv) + "|" + (engaged ? "1" : "0") + "|" + ((int)level).ToString(inv);
            PhotonNetwork.CurrentRoom.SetCustomProperties(new Hashtable { { RoomKey, raw } });
        }

        Plugin.Log.LogInfo($"{Tag} stage {key} gets the Mesa paint and rigged luggage (level {level})" + (engaged ? "; the coming balls roll faster." : " (Cactus Ball mode, no ball phase)."));
    }

    // Marks every n-th luggage of the stage (sorted by position) as rigged.
    private static void Rig(int stage)
    {
        int every = stage == NoStage ? 0 : RigEvery;
        // Rebuilds only when the stage or the interval changes. NoStage clears Rigged.
        if (stage == _rigStage && every == _rigEvery)
        {
            return;
        }

        _rigStage = stage;
        _rigEvery = every;
        Rigged.Clear();
        GameObject root = RootOf(stage);
        if (root == null)
        {
            return;
        }

        List<Luggage> all = new();
        foreach (Luggage luggage in root.GetComponentsInChildren<Luggage>(true))
        {
            // Respawn chests and supply-marked luggage are never rigged.
            if (luggage != null && luggage is not RespawnChest && luggage.GetComponent<FinalAscentSupplyMark>() == null)
            {
                all.Add(luggage);
            }
        }

        // Sorting by position keeps the choice the same on every client.
        all.Sort(ByPlace);
        // With every = 3 and 10 luggage, indices 2, 5 and 8 are rigged.
        for (int i = every - 1; i < all.Count; i += every)
        {
            Rigged.Add(all[i]);
        }

        Plugin.Log.LogInfo($"{Tag} {Rigged.Count} of {all.Count} luggage on stage {stage} hold dynamite now.");
    }

    private static int ByPlace(Luggage a, Luggage b)
    {
        Vector3 pa = a.transform.position, pb = b.transform.position;
        // Compares at 1 cm precision, x then z then y, so tiny float differences between clients
        // do not reorder the list.
        int order = Mathf.RoundToInt(pa.x * 100f).CompareTo(Mathf.RoundToInt(pb.x * 100f));
        if (order == 0)
        {
            order = Mathf.RoundToInt(pa.z * 100f).CompareTo(Mathf.RoundToInt(pb.z * 100f));
        }

        return order != 0 ? order : Mathf.RoundToInt(pa.y * 100f).CompareTo(Mathf.RoundToInt(pb.y * 100f));
    }

    internal static bool IsRigged(Spawner spawner) => Rigged.Count > 0 && spawner is Luggage luggage && Rigged.Contains(luggage);

    // The vanilla dynamite item, cached.
    internal static GameObject Bomb
    {
        get
        {
            // Retried on each access until the item is found.
            if (_bomb == null && ItemDatabase.TryGetItem("Dynamite", out Item item) && item != null)
            {
                _bomb = item.gameObject;
            }

            return _bomb;
        }
    }
}

// Rigged luggage spawns dynamite in place of each of its loot items.
[HarmonyPatch(typeof(Spawner), "GetObjectsToSpawn")]
[HarmonyPriority(Priority.Last)]
internal static class FinalAscentHighNoonLuggage
{
    private static void Postfix(Spawner __instance, ref List<GameObject> __result)
    {
        // Only the master swaps loot, matching the noting of the spawned dynamite.
        if (__result == null || __result.Count == 0 || __instance == null || !FinalAscentHighNoon.IsRigged(__instance)
            || (PhotonNetwork.InRoom && !PhotonNetwork.IsMasterClient))
        {
            return;
        }

        GameObject bomb = FinalAscentHighNoon.Bomb;
        if (bomb == null)
        {
            Plugin.Log.LogWarning("[FinalAscent] High Noon: no dynamite item found - the luggage keeps its loot.");
            return;
        }

        List<GameObject> swapped = new(__result.Count);
        foreach (GameObject loot in __result)
        {
            // Null slots stay null, so the list keeps its length and positions.
            swapped.Add(loot != null ? bomb : null);
        }

        __result = swapped;
        Plugin.Log.LogInfo($"[FinalAscent] High Noon: luggage at {FinalAscentBuilder.Fmt(__instance.transform.position)} holds {swapped.Count} dynamite instead of its loot.");
    }
}
