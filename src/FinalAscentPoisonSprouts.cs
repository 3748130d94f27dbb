using System.Collections.Generic;
using HarmonyLib;
using Photon.Pun;
using Photon.Realtime;
using UnityEngine;
using UnityEngine.SceneManagement;
using Zorro.Core;

namespace TrueFinalAscent;

// Final Ascent's Toxic Sprouts - an extreme weather event cast in spore shrooms.
// They sprout on the ground a few steps from living scouts; each shroom's
// 4-8.5 s fuse runs from its shared birth time, and the mushroom mix tilts
// poisonous.
//
// Host-authoritative: the master client rolls the spawns, which ride along in
// FinalAscentSproutSync RPCs together with their birth time and fuse, so growth
// and every blow are one shared world everyone simulates.
internal static class FinalAscentPoisonSprouts
{
    // The toxic kind and the level -> per-player base interval; nightmare
    // runs at a fixed pace.
    const string Tag = "[FinalAscent]";
    const string Key = "poison";
    // Spore Bloom: rides the bloom state like Toxic Sprouts, and rains spore
    // shrooms at 0.6 x the event's live pace.
    const string SporeKey = "spores";
    const float SporeRate = 0.6f;
    const float EveryRelaxed = 4f;
    const float EveryNormal = 2f;
    const float EveryHard = 1.6f;
    const float EveryBrutal = 1.3f;
    const float EveryNightmare = 1f;
    // Sprout distance from the picked scout.
    const float NearMeters = 5f;
    const float FarMeters = 20f;
    // The fuse: every shroom's cap opens within [FuseLeast, FuseMost]; its
    // kind is rolled on the host at sprout time.
    internal const float FuseLeast = 4f;
    const float FuseMost = 8.5f;
    const float PoisonShare = 0.6f;
    // No sprouts within FireMeters of a campfire; the campfire list is
    // re-read every FireLookEvery.
    const float FireMeters = 10f;
    const float ProbeAbove = 8f;
    const float ProbeBelow = 16f;
    const float Walkable = 0.7f;
    const float Clear = 1.2f;
    const float BulbUp = 0.45f;
    const float BulbSize = 0.3f;
    const float Apart = 1f;
    const int Tries = 12;
    const int MostLive = 80;
    const float FireLookEvery = 5f;
    const float CatchUpSettle = 2f;

    static bool _on;
    static bool _sprouting;
    static bool _spores;
    static float _beat;
    static int _turn;
    static int _counter;
    static int _grown;
    static float _fireLookAt;
    static Campfire[] _fires = new Campfire[0];
    static FinalAscentSproutDriver? _driver;
    static readonly List<Character> _living = new List<Character>();

    // Whether Toxic Sprouts is running here.
    internal static bool Sprouting => _sprouting;

    // The kind whose frequency is rolling: the bloom's when it is up, else
    // the run-long event.
    static string Cur => _spores ? SporeKey : Key;

    // Called by the weather step; starts or ends the sprouting with the event.
    internal static void Run(bool on)
    {
        // Remembered so that Tick, called every frame, can start or stop the sprouting on its own
        // as RunsExtreme changes between calls to Run.
        _on = on;
        // The driver is made once and kept across scene loads; its Update calls Tick every frame.
        if (_driver == null)
        {
            GameObject go = new GameObject("FA_PoisonSprouts");
            Object.DontDestroyOnLoad(go);
            _driver = go.AddComponent<FinalAscentSproutDriver>();
        }

        if (on && FinalAscentWeather.RunsExtreme(Key))
        {
            Begin();
        }
        else
        {
            End();
        }
    }

    static void Begin()
    {
        // Begin does nothing while already sprouting, so a repeated Run(true) keeps the beat and
        // the host count.
        if (_sprouting)
        {
            return;
        }

        _sprouting = true;
        _beat = 0f;
        _grown = 0;
        // Zero makes the first roll re-read the campfires, since Time.unscaledTime is never below
        // it.
        _fireLookAt = 0f;

        FinalAscentSproutBeds.Look(true);
        Plugin.Log.LogInfo($"{Tag} Toxic Sprouts level {FinalAscentWeatherApi.Level(Key)}" +
                           (FinalAscentWeatherApi.Nightmare(Key) ? " (Nightmare)" : "") +
                           $": a shroom every {Every():0.##} s per living player, {NearMeters:0}-{FarMeters:0} m away, " +
                           $"fuse {FuseLeast:0}-{FuseMost:0.#} s.");
    }

    static void End()
    {
        // End does nothing when not sprouting, so repeated Run(false) calls clear and log only
        // once.
        if (!_sprouting)
        {
            return;
        }

        _sprouting = false;
        // Every grown shroom expires with the run.
        int removed = FinalAscentSproutBeds.Clear();
        Plugin.Log.LogInfo($"{Tag} Toxic Sprouts end: {_grown} shrooms sprouted here as host, {removed} leftovers removed.");
    }

    static float Every()
    {
        // The bloom stretches the interval: at Normal 2 s / 0.6 gives about 3.33 s per living
        // player.
        return Base() / (_spores ? SporeRate : 1f);
    }

    static float Base()
    {
        // Nightmare wins over the level; any level not listed below falls back to the Normal 2 s.
        if (FinalAscentWeatherApi.Nightmare(Cur))
        {
            return EveryNightmare;
        }

        return FinalAscentWeatherApi.Level(Cur) switch
        {
            ApoLevel.Relaxed => EveryRelaxed,
            ApoLevel.Extreme => EveryHard,
            ApoLevel.Impossible => EveryBrutal,
            _ => EveryNormal,
        };
    }

    // The bloom's shrooms: follows the bloom state every beat, and rolls on
    // the host (or solo) while it lasts.
    internal static void SporeTick()
    {
        bool on = FinalAscentSporeBloom.Blooming;
        // Acts only when the bloom state changes, not on every beat.
        if (on != _spores)
        {
            _spores = on;
            if (on)
            {
                // The bloom may cast on a client that never ran the host's
                // weather step.
                if (_driver == null)
                {
                    GameObject go = new GameObject("FA_PoisonSprouts");
                    Object.DontDestroyOnLoad(go);
                    _driver = go.AddComponent<FinalAscentSproutDriver>();
                }

                FinalAscentSproutBeds.Spores = true;
                _beat = 0f;
                _grown = 0;
                _fireLookAt = 0f; // re-read the campfires this run
                FinalAscentSproutBeds.Look(true);
                Plugin.Log.LogInfo($"{Tag} Spore Bloom spore shrooms level {FinalAscentWeatherApi.Level(SporeKey)}: " +
                                   $"one every {Every():0.##} s per living player.");
            }
            else
            {
                int removed = FinalAscentSproutBeds.Clear();
                FinalAscentSproutBeds.Spores = false;
                Plugin.Log.LogInfo($"{Tag} Spore Bloom spore shrooms end: {_grown} sprouted here as host, {removed} leftovers removed.");
            }
        }

        if (_spores)
        {
            FinalAscentSproutBeds.Look(false);
            // Only the master, or a client outside any room, rolls; other clients get their
            // shrooms through the RPC.
            if (PhotonNetwork.IsMasterClient || !PhotonNetwork.InRoom)
            {
                Roll();
            }
        }

        // Without a driver nothing else grows the beds.
        if (_driver == null)
        {
            // With a driver present, Tick already calls Grow every frame, so growing here too
            // would grow the beds twice.
            FinalAscentSproutBeds.Grow();
        }
    }

    static float Units(float meters)
    {
        // CharacterStats.unitsToMeters is metres per game unit, so this turns metres into units.
        return meters / CharacterStats.unitsToMeters;
    }

    internal static void Tick()
    {
        bool on = _on && FinalAscentWeather.RunsExtreme(Key);
        if (on != _sprouting)
        {
            if (on)
            {
                Begin();
                // The poison fog quiets while the sprouts run.
                FinalAscentPoisonFog.Quiet();
            }
            else
            {
                End();

                // And rises again while the event itself still runs.
                if (_on)
                {
                    FinalAscentPoisonFog.Rise();
                }
            }
        }

        if (_sprouting)
        {
            FinalAscentSproutBeds.Look(false);
            if (PhotonNetwork.IsMasterClient || !PhotonNetwork.InRoom)
            {
                Roll();
            }
        }

        // Grows on every client and even when not sprouting, so shrooms received by RPC still
        // advance.
        FinalAscentSproutBeds.Grow();
    }

    static void Roll()
    {
        // Nothing accumulates while harmless, paused or out of play, so no backlog builds up
        // meanwhile.
        if (FinalAscentWeatherApi.Harmless(Cur) || FinalAscentRestPause.Paused || !FinalAscentPlace.InPlay())
        {
            return;
        }

        _living.Clear();
        List<Character> players = PlayerHandler.GetAllPlayerCharacters();
        for (int i = 0; i < players.Count; i++)
        {
            Character c = players[i];
            if (c != null && c.data != null && !c.data.dead)
            {
                _living.Add(c);
            }
        }

        if (_living.Count == 0)
        {
            return;
        }

        // Each living player adds 1/Every per second: three players at Normal give 1.5 a second,
        // so a shroom about every 0.67 s.
        _beat += Time.deltaTime * _living.Count / Every();
        if (_beat < 1f)
        {
            return;
        }

        // The surplus carries over but is capped at 1, so a long frame cannot bank a burst; at
        // most one sprout per frame.
        _beat = Mathf.Min(_beat - 1f, 1f);
        // The beat is already spent here, so a sprout skipped for a full or empty patch is lost,
        // not queued.
        if (FinalAscentSproutBeds.Unburst >= MostLive || !FinalAscentSproutBeds.Any)
        {
            return; // the patch holds as many shrooms as it can show
        }

        // Scouts are taken in turn, so every player gets the hazard, not just
        // whoever a random draw kept circling.
        _turn = (_turn + 1) % _living.Count;
        // _turn was just taken modulo the current count, so the index stays valid when players die
        // between rolls.
        Character pick = _living[_turn];
        // A sheltered or underwater pick costs this beat; the turn has still moved on to the next
        // scout.
        if (FinalAscentRestPause.Shelters(pick) || FinalAscentWeatherApi.UnderWater(pick))
        {
            return;
        }

        // Campfires are searched at most every FireLookEvery seconds of unscaled time, so time
        // scale does not stretch the wait.
        if (Time.unscaledTime >= _fireLookAt)
        {
            _fireLookAt = Time.unscaledTime + FireLookEvery;
            _fires = Object.FindObjectsByType<Campfire>(FindObjectsSortMode.None);
        }

        // If none of the tries finds a seat, the beat is spent and nothing is sown.
        for (int t = 0; t < Tries; t++)
        {
            if (Seat(pick.Center, out Vector3 where, out Quaternion turn))
            {
                Sow(where, turn);
                return;
            }
        }
    }

    // A walkable ground point within 5-20 m of a scout's torso: a probe lands
    // around the centre and drops onto terrain or a prop, rejected if too steep,
    // out of the scout's line of sight, without room for the shroom, too close
    // to a scout or to another shroom, in a rest area, or inside a campfire's
    // 10 m circle.
    static bool Seat(Vector3 centre, out Vector3 where, out Quaternion turn)
    {
        where = Vector3.zero;
        turn = Quaternion.identity;
        float bearing = Random.Range(0f, Mathf.PI * 2f);
        // Distance is uniform along the radius, so points fall denser near the inner edge than per
        // area.
        float dist = Random.Range(Units(NearMeters), Units(FarMeters));
        Vector3 probe = new Vector3(
            centre.x + Mathf.Cos(bearing) * dist,
            centre.y + ProbeAbove,
            centre.z + Mathf.Sin(bearing) * dist);
        // At the airport the default layers count as ground as well as terrain.
        int mask = (int)HelperFunctions.terrainMapMask | (FinalAscentPlace.AtAirport() ? (int)HelperFunctions.DefaultMask : 0);
        if (!Physics.Raycast(probe, Vector3.down, out RaycastHit hit, ProbeAbove + ProbeBelow, mask, QueryTriggerInteraction.Ignore) ||
            hit.normal.y < Walkable)
        {
            return false;
        }

        Vector3 normal = hit.normal; // a dropped probe may graze a canted prop

        // Not behind cover from the scout.
        if (Physics.Linecast(centre, hit.point + normal * 0.5f, mask, QueryTriggerInteraction.Ignore))
        {
            return false;
        }

        // Fit above the ground like a prop: clear from Clear down to BulbSize,
        // and room for the bulb.
        if (Physics.Linecast(hit.point + normal * Clear, hit.point + normal * BulbSize, mask, QueryTriggerInteraction.Ignore) ||
            Physics.CheckSphere(hit.point + normal * 0.55f, BulbSize, mask, QueryTriggerInteraction.Ignore))
        {
            return false;
        }

        float apart = Units(NearMeters);
        for (int i = 0; i < _living.Count; i++)
        {
            // Distance is measured from each torso, so this is a 3D check, the same 5 m as the
            // inner ring.
            if ((_living[i].Center - hit.point).sqrMagnitude < apart * apart)
            {
                return false;
            }
        }

        if (FinalAscentRestPause.AreaAt(hit.point) != null || NearFire(hit.point) || FinalAscentSproutBeds.Crowded(hit.point, Apart))
        {
            return false;
        }

        where = hit.point;
        // Stands the shroom on the surface normal, then gives it a random spin about that normal.
        turn = Quaternion.FromToRotation(Vector3.up, normal) * Quaternion.Euler(0f, Random.Range(0f, 360f), 0f);
        return true;
    }

    static bool NearFire(Vector3 at)
    {
        float fire = Units(FireMeters);
        for (int i = 0; i < _fires.Length; i++)
        {
            if (_fires[i] != null && (_fires[i].transform.position - at).sqrMagnitude < fire * fire)
            {
                return true;
            }
        }

        return false;
    }

    // A share of the shrooms are toxic; the kind rides along in the sprout RPC.
    static void Sow(Vector3 where, Quaternion turn)
    {
        byte kind = FinalAscentSproutBeds.PickKind(_spores ? SporeRate : PoisonShare);
        // 255 means no kind; the sprout is dropped before the counter or the host count moves.
        if (kind == 255)
        {
            return;
        }

        // The id keeps the actor number's low 11 bits in bits 20-30 and the counter's low 20 bits:
        // actor 3, counter 5 gives 3145733. Bit 31 stays clear, and the counter wraps after
        // 1048576.
        int id = ((PhotonNetwork.InRoom && PhotonNetwork.LocalPlayer != null ? PhotonNetwork.LocalPlayer.ActorNumber & 0x7FF : 0) << 20)
               | ((_counter++) & 0xFFFFF);
        // Position then rotation as x, y, z, w: seven floats.
        float[] spot = new float[7] { where.x, where.y, where.z, turn.x, turn.y, turn.z, turn.w };
        // Birth time comes from the weather clock, so every copy ages from the same moment.
        double born = FinalAscentWeatherCycle.Now();
        float fuse = Random.Range(FuseLeast, FuseMost);
        _grown++;

        // One copy everywhere: every client, this one included, takes it from the RPC.
        Character? local = Character.localCharacter;
        if (local != null && local.refs != null && local.refs.view != null && PhotonNetwork.InRoom)
        {
            local.refs.view.RPC(nameof(FinalAscentSproutSync.RPC_FinalAscentSprout), RpcTarget.All, id, kind, spot, born, fuse);
        }
        else
        {
            // Outside a room, or without a local view, the shroom is taken directly.
            FinalAscentSproutBeds.Take(id, kind, spot, born, fuse);
        }
    }

    // When a remote scout arrives and this client is the master, the shrooms
    // still growing are sent to it after a short settle.
    internal static void Arrived(Character who)
    {
        if ((!_sprouting && !_spores) || who == null || who.isBot || !PhotonNetwork.InRoom || !PhotonNetwork.IsMasterClient ||
            _driver == null)
        {
            return;
        }

        _driver.StartCoroutine(CatchUp(who));
    }

    static System.Collections.IEnumerator CatchUp(Character who)
    {
        // Everything is re-checked after the wait: the event may end, mastership may move, or the
        // scout may leave.
        yield return new WaitForSeconds(CatchUpSettle);
        Character? local = Character.localCharacter;
        PhotonView? view = who != null ? who.photonView : null;
        if ((!_sprouting && !_spores) || view == null || view.Owner == null || view.Owner.IsLocal ||
            !PhotonNetwork.IsMasterClient || local == null || local.refs == null || local.refs.view == null)
        {
            yield break;
        }

        // Sent through the local character's view to this one owner only.
        int sent = FinalAscentSproutBeds.CatchUp(local.refs.view, view.Owner);
        if (sent > 0)
        {
            Plugin.Log.LogInfo($"{Tag} Toxic Sprouts: {sent} growing shrooms sent to '{view.Owner.NickName}'.");
        }
    }
}

// Drives the sprouts every frame.
internal sealed class FinalAscentSproutDriver : MonoBehaviour
{
    void Update()
    {
        FinalAscentPoisonSprouts.Tick();
    }
}

// Shroom sync: the host spawns the shroom over a ground point and every client
// places, grows and plays its own copy; one RPC per sprout, nothing streamed.
// The kind is rolled once at birth and rides along, so every copy matches the
// host's.
public class FinalAscentSproutSync : MonoBehaviour
{
    [PunRPC]
    public void RPC_FinalAscentSprout(int id, byte kind, float[] spot, double born, float fuse)
    {
        FinalAscentSproutBeds.Take(id, kind, spot, born, fuse);
    }
}

// Every character's view gets the sync component as it wakes, on every client.
[HarmonyPatch(typeof(Character), "Awake")]
internal static class FinalAscentSproutAttach
{
    static void Postfix(Character __instance)
    {
        // The view may sit on a parent; the component is added once per view.
        var view = __instance.GetComponentInParent<PhotonView>();
        if (view != null && view.GetComponent<FinalAscentSproutSync>() == null)
        {
            view.gameObject.AddComponent<FinalAscentSproutSync>();
            // PUN caches the RPC components of a view, so the newly added one is found only after
            // this refresh.
            view.RefreshRpcMonoBehaviourCache();
        }

        // A remote scout arriving gets the shrooms already growing (Arrived
        // gates that).
        if (!__instance.IsLocal)
        {
            FinalAscentPoisonSprouts.Arrived(__instance);
        }
    }
}
