using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using HarmonyLib;
using Peak;
using Photon.Pun;
using UnityEngine;
using Zorro.Core;

namespace TrueFinalAscent;

// Final Ascent's Pollen Storm: bee swarms materialise around the scouts and
// chase them, and a sneeze blows nearby swarms away.
internal sealed class FinalAscentPollenStorm : MonoBehaviour
{
    const string Tag = "[FinalAscent]";
    const string Marker = "FA_PollenStorm";

    internal const float EveryLeast = 3f;
    internal const float EveryMost = 10f;
    internal const float Fling = 1.5f;
    internal const float StrongShare = 0.2f;
    internal const float StrongFling = 2f;
    internal const float StrongKnock = 2.5f;
    internal const float Thicker = 1.8f;
    // Refill pace while the field is still filling.
    const float FillEvery = 0.6f;
    // Re-set centrally in Born: a tighter aggro ring, a leash to the swarm's
    // own spawn point, and poison from the level.
    const float Aggro = 15f; // metres - calm nuisance, not a world-spanning chaser
    // A sneeze within this radius (scaled by size) blows a swarm away.
    const float BlowRange = 4f;
    const float BlowKick = 8f;
    const float BlowAway = 14f;
    // Field size: one swarm per living scout above the first, plus one per
    // event level fully reached (Extreme, then Impossible); up to the ceiling.
    const int SwarmsBase = 3;
    const int SwarmsMax = 8;
    // Where swarms appear: around a randomly picked scout, 16-26 m away.
    const float SpawnLeast = 16f;
    const float SpawnMost = 26f;
    const float KeepClear = 14f; // m: no scout closer than this at a spawn point
    // A swarm never appears on a surface: it is lifted until it floats this
    // far above it.
    const float Hover = 2f;
    const float FirstDelay = 3f;
    const float RefillEvery = 8f;
    const float FarDrop = 45f;
    const float DecideEvery = 0.5f;
    static FinalAscentPollenStorm? _instance;
    static string? _prefab;
    static bool _told;
    static bool _was;
    static bool _filled;
    static float _startAt;
    static float _nextSpawn;
    static float _decideAt;
    // Every swarm the game has instantiated this run, plus the ones Final
    // Ascent spawned; both pruned as they go.
    static readonly List<BeeSwarm> All = new();
    static readonly List<BeeSwarm> Ours = new();
    // The stinger fields of our swarms.
    static readonly HashSet<StatusFieldBase> Stings = new();
    /// <summary>
    /// Private BeeSwarm fields reached by name; these names must exist on BeeSwarm.
    /// </summary>
    static readonly AccessTools.FieldRef<BeeSwarm, bool> Dispersing = AccessTools.FieldRefAccess<BeeSwarm, bool>("dispersing");
    static readonly AccessTools.FieldRef<BeeSwarm, Vector3> Home = AccessTools.FieldRefAccess<BeeSwarm, Vector3>("lastSawBeehivePosition");

    internal static bool Raging
    {
        get => FinalAscentHayFever.Wanted && FinalAscentWeather.RunsExtreme("hayfever");
    }

    // A permanent hay fever makes campfires and rest areas safe from our swarms.
    internal static bool FireSafe => FinalAscentPerma.Is("hayfever") &&
                                     FinalAscentWeather.RunsExtreme("hayfever");

    // Creates the storm's holder once.
    internal static void Ensure()
    {
        if (_instance != null)
        {
            return;
        }

        GameObject holder = new GameObject(Marker);
        UnityEngine.Object.DontDestroyOnLoad(holder);
        _instance = holder.AddComponent<FinalAscentPollenStorm>();
        FinalAscentPollenFlowers.Listen();
    }

    void Update()
    {
        bool on = Raging && FinalAscentPlace.InRun() && !FinalAscentWeatherCalm.Now;
        if (on != _was)
        {
            _was = on;
            _filled = false;
            _startAt = Time.time; // bees drift in, they don't instantly flood the field
            _nextSpawn = Time.time + FirstDelay;
        }

        // Every client ticks its own flowers; only the master decides swarms.
        try
        {
            // Each part is wrapped on its own, so a failure in one still lets the other run and
            // Update does not throw every frame.
            FinalAscentPollenFlowers.Tick(on);
        }
        catch (Exception ex)
        {
            Plugin.Log.LogWarning($"{Tag} Pollen Storm flowers: {ex.Message}");
        }

        // Swarms are decided only by the master in a room and twice a second; offline play gets no
        // swarms.
        if (Time.time < _decideAt || !PhotonNetwork.InRoom || !PhotonNetwork.IsMasterClient)
        {
            return;
        }

        _decideAt = Time.time + DecideEvery;
        try
        {
            Decide(on);
        }
        catch (Exception ex)
        {
            Plugin.Log.LogWarning($"{Tag} Pollen Storm swarms: {ex.Message}");
        }
    }

    static void Decide(bool on)
    {
        Ours.RemoveAll(s => s == null);

        // Our swarms that have left the run (far from every scout) or that just
        // sheltered at a campfire get the usual exit; then, while raging, the
        // field is topped up to its target one spawn at a time.
        int kept = 0;
        bool safe = FireSafe;
        foreach (BeeSwarm swarm in Ours)
        {
            // Only swarms owned here and not already leaving are judged.
            if (Dispersing(swarm) || !swarm.photonView.IsMine)
            {
                continue;
            }

            if (on && safe && FinalAscentKeptBalls.Sheltered(swarm.transform.position, 0f))
            {
                swarm.photonView.RPC(nameof(BeeSwarm.DisperseRPC), RpcTarget.All);
                Plugin.Detail($"{Tag} Pollen Storm: bee swarm dispersed at a campfire or rest area (perma).");
            }
            else if (!on || Nearest(swarm.transform.position) > FarDrop)
            {
                swarm.photonView.RPC(nameof(BeeSwarm.DisperseRPC), RpcTarget.All);

                // Refill soon after a swarm drops out of the field.
                if (on)
                {
                    // Min keeps an earlier scheduled spawn from being pushed later.
                    _nextSpawn = Mathf.Min(_nextSpawn, Time.time + FillEvery);
                }
            }
            else
            {
                kept++;
            }
        }

        if (!on || Time.time < _nextSpawn)
        {
            return;
        }

        int target = Target();
        // Only our owned swarms that stay count; the game's own hive swarms never fill the target.
        if (kept >= target)
        {
            // Topped up: later refills come at the slower pace.
            _filled = true;
            return;
        }

        bool burst = Place();
        // A failed placement retries in 1 s. Before the first fill, spawns come every 0.6 s; after
        // it, every 8 s until the storm toggles.
        _nextSpawn = Time.time + (!burst ? 1f : _filled ? RefillEvery : FillEvery);
    }

    // SwarmsBase, one more per extra scout and per level above Normal, never
    // past SwarmsMax.
    static int Target()
    {
        int scouts = 0;
        foreach (Character c in Character.AllCharacters)
        {
            if (Scout(c))
            {
                scouts++;
            }
        }

        int level = FinalAscentWeatherApi.AtLeast("hayfever", ApoLevel.Impossible)
            ? 2
            : FinalAscentWeatherApi.AtLeast("hayfever", ApoLevel.Extreme)
                ? 1
                : 0;
        // Example: four scouts at Extreme give 3 + 3 + 1 = 7, under the cap of 8. No scouts still
        // gives 3.
        return Mathf.Min(SwarmsMax, SwarmsBase + Mathf.Max(0, scouts - 1) + level);
    }

    internal static bool Scout(Character? who)
    {
        return who != null && who.data != null && !who.isBot && !who.data.dead &&
               !who.data.isScoutmaster;
    }

    internal static float Nearest(Vector3 at)
    {
        float least = float.MaxValue;
        foreach (Character c in Character.AllCharacters)
        {
            if (Scout(c))
            {
                least = Mathf.Min(least, Vector3.Distance(c.Center, at));
            }
        }

        return least * CharacterStats.unitsToMeters;
    }

    static bool Place()
    {
        string prefab = Prefab();
        if (prefab.Length == 0)
        {
            return false;
        }

        var scouts = new List<Character>();
        bool safe = FireSafe;
        foreach (Character c in Character.AllCharacters)
        {
            // An unconscious scout isn't picked.
            if (Scout(c) && c.data.fullyConscious && (!safe || !FinalAscentKeptBalls.Sheltered(c)))
            {
                scouts.Add(c);
            }
        }

        if (scouts.Count == 0)
        {
            return false;
        }

        Character base_ = scouts[UnityEngine.Random.Range(0, scouts.Count)];
        if (!Spot(base_.Center, out Vector3 at))
        {
            return false;
        }

        // A room object, not tied to this client; the Marker in its instantiation data tells Born
        // on every client that it is ours.
        GameObject? swarm = PhotonNetwork.InstantiateRoomObject(prefab, at, Quaternion.identity, 0, new object[] { Marker });
        if (swarm == null)
        {
            Plugin.Log.LogWarning($"{Tag} Pollen Storm: swarm '{prefab}' could not be spawned.");
            return false;
        }

        Plugin.Detail($"{Tag} Pollen Storm: bee swarm at ({at.x:0}, {at.y:0}, {at.z:0}) near {base_.characterName}.");

        return true;
    }

    static bool Spot(Vector3 from, out Vector3 at)
    {
        float meter = CharacterStats.unitsToMeters;
        int mask = (int)HelperFunctions.terrainMapMask;
        for (int i = 0; i < 16; i++)
        {
            float heading = UnityEngine.Random.Range(0f, Mathf.PI * 2f);
            float pitch = UnityEngine.Random.Range(-0.3f, FillEvery);
            Vector3 dir = new Vector3(Mathf.Cos(heading), pitch, Mathf.Sin(heading)).normalized;
            // SpawnLeast to SpawnMost is in metres, turned into game units here.
            float dist = UnityEngine.Random.Range(SpawnLeast, SpawnMost) / meter;
            if (Physics.Raycast(from, dir, out RaycastHit hit, dist, mask, QueryTriggerInteraction.Ignore))
            {
                // Too close and the swarm appears in someone's face - keep looking.
                if (hit.distance * meter < KeepClear)
                {
                    continue;
                }

                // Lifted off the hit surface along its normal by Hover metres.
                at = hit.point + hit.normal * Hover / meter;
            }
            else
            {
                // Open air: needs ground below within 25 m; hover above it
                // when closer than Hover.
                Vector3 free = from + dir * dist;
                if (!Physics.Raycast(free, Vector3.down, out RaycastHit floor, 25f / meter, mask, QueryTriggerInteraction.Ignore))
                {
                    continue;
                }

                at = floor.distance * meter > Hover ? free : floor.point + Vector3.up * (Hover / meter);
            }

            // Nearest is checked again at the final point, since lifting or dropping moved it from
            // the probe.
            if (!Physics.CheckSphere(at, 0.8f / meter, mask, QueryTriggerInteraction.Ignore) &&
                Nearest(at) >= KeepClear)
            {
                float flood = FinalAscentFlood.LevelAt(at);
                // NaN means no flood here; otherwise the swarm must sit at least 1 m above the
                // water.
                if (!float.IsNaN(flood) && at.y < flood + 1f / meter)
                {
                    continue; // below the rising water
                }

                // Not inside a campfire's cover unless hay fever is this
                // client's own event, and not in a shelter while fire-safe.
                if (FinalAscentWeatherApi.Owns("hayfever") ||
                    !FinalAscentCampfirePause.Covers(at))
                {
                    if (!FireSafe || !FinalAscentKeptBalls.Sheltered(at, 4f))
                    {
                        return true;
                    }
                }
            }
        }

        at = Vector3.zero;
        return false;
    }

    // The swarm prefab the game's own Beehive item holds, found once and logged.
    static string Prefab()
    {
        // An empty name is cached too, so a missing prefab is searched for and logged only once.
        if (_prefab != null)
        {
            return _prefab;
        }

        string? prefab = null;
        ItemDatabase database = SingletonAsset<ItemDatabase>.Instance;
        if (database != null && database.itemLookup != null)
        {
            foreach (KeyValuePair<ushort, Item> entry in database.itemLookup)
            {
                Beehive hive = entry.Value != null ? entry.Value.GetComponent<Beehive>() : null;
                if (hive != null && hive.beeSwarmPrefab != null)
                {
                    // The name is what InstantiateRoomObject takes to spawn it.
                    prefab = hive.beeSwarmPrefab.gameObject.name;
                    break;
                }
            }
        }

        _prefab = prefab ?? "";
        Plugin.Log.LogInfo($"{Tag} Pollen Storm: bee swarm prefab " + (_prefab.Length > 0 ? $"'{_prefab}'." : "not found - no swarms this time."));
        return _prefab;
    }

    // Every swarm is recorded; ours (marked by the instantiation data) are
    // re-tuned here on every client.
    internal static void Born(BeeSwarm swarm)
    {
        All.RemoveAll(s => s == null);
        // All holds every swarm, ours or not, so that sneezes can blow the game's own swarms away
        // as well.
        All.Add(swarm);
        object[]? data = swarm.photonView != null ? (object[]?)swarm.photonView.InstantiationData : null;
        // A missing or non-string first entry means the swarm is not ours and keeps its vanilla
        // tuning.
        if (data == null || data.Length == 0 || data[0] as string != Marker)
        {
            return;
        }

        // The vanilla values are logged once, before ours overwrite them below.
        if (!_told)
        {
            _told = true;
            Plugin.Log.LogInfo($"{Tag} Pollen Storm: vanilla swarm aggro {swarm.defaultAggroDistance:0.#}/" +
                               $"{swarm.deAggroDistance:0.#}/{swarm.hiveAggroDistance:0.#}, hive leash {swarm.maxHiveDistance:0.#} u, force " +
                               $"{swarm.movementForce:0.#}/{swarm.movementForceAngry:0.#}, poison {swarm.poisonOverTime:0.###}/" +
                               $"{swarm.poisonOverTimeAngry:0.###} per s.");
        }

        // One aggro ring for all three distances, homed at the spawn point,
        // with no hive and no dispersal timer.
        float aggro = Aggro / CharacterStats.unitsToMeters;
        swarm.beehiveID = int.MinValue;
        Home(swarm) = swarm.transform.position;
        swarm.defaultAggroDistance = aggro;
        swarm.deAggroDistance = aggro;
        swarm.hiveAggroDistance = aggro;
        swarm.maxHiveDistance = 1e6f;
        swarm.beesDispersalTime = 1e9f;

        // Full movement force; poison leans towards the angry value by level.
        swarm.movementForce = Mathf.Max(swarm.movementForce, swarm.movementForceAngry);
        // Venom's 0.3 below Extreme moves the poison 30% of the way from the calm value to the
        // angry one.
        swarm.poisonOverTime = Mathf.Lerp(swarm.poisonOverTime, swarm.poisonOverTimeAngry, Venom());

        if (swarm.stingerField != null)
        {
            Stings.RemoveWhere(f => f == null);
            Stings.Add(swarm.stingerField);
        }

        Ours.RemoveAll(s => s == null);
        Ours.Add(swarm);
    }

    // How far the poison leans to the angry value: none when relaxed, full at
    // Impossible.
    static float Venom()
    {
        string kind = "hayfever";
        if (FinalAscentWeatherApi.Relaxed(kind))
        {
            return 0f;
        }

        if (FinalAscentWeatherApi.AtLeast(kind, ApoLevel.Impossible))
        {
            return 1f;
        }

        return FinalAscentWeatherApi.AtLeast(kind, ApoLevel.Extreme) ? FillEvery : 0.3f;
    }

    // A sneeze blows nearby swarms away (the owner's copy acts); the local
    // sneezer's blows are counted.
    internal static void Sneezed(Character? who, Vector3 look, byte kind)
    {
        if (!Raging || who == null || kind == 4 || All.Count == 0)
        {
            return;
        }

        // Reach scales with size, clamped to 0.3-3: a size of 2 gives an 8 m radius.
        float strength = Mathf.Clamp(FinalAscentSizeRange.Of(who), 0.3f, 3f);
        float blow = (BlowRange / CharacterStats.unitsToMeters) * strength;
        Vector3 chest = who.Head;
        int touched = 0;
        // Iterates backwards so RemoveAt does not skip the next swarm.
        for (int i = All.Count - 1; i >= 0; i--)
        {
            BeeSwarm swarm = All[i];
            if (swarm == null)
            {
                All.RemoveAt(i);
                continue;
            }

            // Skip swarms already leaving or without a view.
            if (Dispersing(swarm) || swarm.photonView == null)
            {
                continue;
            }

            Vector3 away = swarm.transform.position - chest;
            if (away.magnitude > blow)
            {
                continue;
            }

            // Swarms owned elsewhere still count towards the local sneezer's deed.
            if (who.IsLocal)
            {
                touched++;
            }

            // Only the owner moves a swarm; each client runs Sneezed on its own copy of the
            // sneeze.
            if (!swarm.photonView.IsMine)
            {
                continue; // the owner presses their own buttons
            }

            // Mostly straight away from the sneezer, bent by half the look direction.
            Vector3 push = (away.normalized + look.normalized * 0.5f).normalized;
            swarm.currentAggroCharacter = null;
            // Aggro is dropped and home moved BlowAway metres along the push, so the swarm leaves
            // rather than turning back.
            Home(swarm) = swarm.transform.position + push * (BlowAway / CharacterStats.unitsToMeters);
            Rigidbody? body = swarm.GetComponent<Rigidbody>();
            if (body != null && !body.isKinematic)
            {
                // VelocityChange ignores mass: BlowKick units per second added at once.
                body.AddForce(push * BlowKick, ForceMode.VelocityChange);
            }

            // Then it disperses.
            swarm.photonView.RPC(nameof(BeeSwarm.DisperseRPC), RpcTarget.All);
            Plugin.Log.LogInfo($"{Tag} Pollen Storm: {who.characterName}'s sneeze blew a bee swarm away.");
        }

        if (touched > 0)
        {
            FinalAscentWeatherApi.Deed("x.hayfever", 253, touched);
        }
    }

    // A stinger field of ours spares the local scout when unconscious, spared
    // by the weather, under a campfire's cover, or sheltered while fire-safe.
    internal static bool Spared(StatusFieldBase field)
    {
        // Stinger fields not of our swarms are never spared here.
        if (Stings.Count == 0 || !Stings.Contains(field))
        {
            return false;
        }

        Character? local = Character.localCharacter;
        if (local == null || local.data == null || !local.data.fullyConscious)
        {
            return true;
        }

        // && binds tighter than ||: campfire cover spares the local scout only when hay fever is
        // not its own event.
        if (FinalAscentWeatherApi.Spares(local, "hayfever") ||
            !FinalAscentWeatherApi.Owns("hayfever") && FinalAscentCampfirePause.Covers(local.Center) ||
            FireSafe && FinalAscentKeptBalls.Sheltered(local))
        {
            return true;
        }

        return false;
    }
}

// Every spawning of a bee swarm (ours, the game's hive spawns, or another
// client's) runs through here.
[HarmonyPatch(typeof(BeeSwarm), "Start")]
internal static class FinalAscentPollenStormBorn
{
    static void Postfix(BeeSwarm __instance)
    {
        FinalAscentPollenStorm.Born(__instance);
    }
}
