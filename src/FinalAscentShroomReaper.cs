/*
 * Runs as one persistent object that each frame lets bomb shrooms rot and flushes pending shroom
 * and cactus spawns. Once per unscaled second it prunes bombs, bounce shrooms and cacti; on the
 * master client it then gathers living players' centres and reaps items sown on an earlier stage.
 * It also supplies the stage key, player-tagged id blocks, the spare-range test and the RPC
 * broadcast the spawners use.
 */
using System;
using System.Collections.Generic;
using Photon.Pun;
using UnityEngine;

namespace TrueFinalAscent;

/// <summary>
///  Ticks the spawned shrooms and cacti every frame and, once a second, prunes
///  them; the master client also reaps those left behind by the players.
/// </summary>
internal sealed class FinalAscentShroomReaper : MonoBehaviour
{
    internal const float Spare = 40f;
    private const float Every = 1f;

    private static FinalAscentShroomReaper _instance;
    private static readonly List<Vector3> _people = new List<Vector3>();
    private static int _counter;

    private float _due;

    internal static void Wake()
    {
        // Later calls keep the first instance.
        if (_instance != null)
        {
            return;
        }

        var holder = new GameObject("FA_ShroomReaper");
        DontDestroyOnLoad(holder);
        _instance = holder.AddComponent<FinalAscentShroomReaper>();
    }

    private void Update()
    {
        FinalAscentShroomBombs.Rot();

        if (FinalAscentBounceShrooms.Pending)
        {
            FinalAscentShroomTrees.Tick();
            FinalAscentBounceShrooms.Flush();
        }

        if (FinalAscentCacti.Pending)
        {
            FinalAscentCactusStock.Tick();
            FinalAscentCacti.Flush();
        }

        // Pruning and reaping wait for the once-per-second slot; the per-frame work above runs
        // every frame.
        if (Time.unscaledTime < _due)
        {
            return;
        }

        _due = Time.unscaledTime + Every;

        FinalAscentShroomBombs.Prune();
        FinalAscentBounceShrooms.Prune();
        FinalAscentCacti.Prune();

        if (!PhotonNetwork.IsMasterClient)
        {
            return;
        }

        _people.Clear();
        var chars = PlayerHandler.GetAllPlayerCharacters();
        for (int i = 0; i < chars.Count; i++)
        {
            var c = chars[i];
            if (c != null && c.data != null && !c.data.dead)
            {
                _people.Add(c.Center);
            }
        }

        // With no living players nothing is reaped.
        if (_people.Count == 0)
        {
            return;
        }

        int current = StageKey();
        FinalAscentShroomBombs.Reap(current, _people);
        FinalAscentBounceShrooms.Reap(current, _people);
        FinalAscentCacti.Reap(current, _people);
    }

    internal static int StageKey()
    {
        var map = (MapHandler)Zorro.Core.Singleton<MapHandler>.Instance;
        if (map == null)
        {
            return -1;
        }

        try
        {
            // Returns -1 without a map or when reading the stage throws; Left then treats the key
            // as unknown.
            return FinalAscent.Active
                ? FinalAscentSegments.KeyOf(FinalAscentSegments.CurrentStage)
                : (int)map.GetCurrentSegment() * 16;
        }
        catch (Exception)
        {
            return -1;
        }
    }

    internal static bool Left(int sown, int now)
    {
        // True only when both keys are known and the item was sown on an earlier stage.
        return sown >= 0 && now >= 0 && sown < now;
    }

    internal static int Ids(int many)
    {
        // Owner is the low 11 bits of the actor number, placed in bits 20 to 30 above a 20-bit
        // counter; outside a room it is 0.
        int owner = PhotonNetwork.InRoom && PhotonNetwork.LocalPlayer != null
            ? PhotonNetwork.LocalPlayer.ActorNumber & 0x7ff
            : 0;
        int id = (owner << 20) | (_counter & 0xfffff);
        // Advancing by many reserves a block of consecutive ids for one batch.
        _counter += Mathf.Max(many, 1);
        return id;
    }

    /// <summary>Nobody stands within spare range.</summary>
    internal static bool Far(Vector3 where, List<Vector3> people)
    {
        // Squared distances avoid a square root: anyone within 40 units makes the spot near.
        float spare2 = Spare * Spare;
        for (int i = 0; i < people.Count; i++)
        {
            if ((people[i] - where).sqrMagnitude < spare2)
            {
                return false;
            }
        }

        return true;
    }

    internal static bool Broadcast(string rpc, params object[] args)
    {
        var character = Character.localCharacter;
        if (character != null && character.refs != null && character.refs.view != null && PhotonNetwork.InRoom)
        {
            // Sent through the local character's view to all clients, the sender included; without
            // one or outside a room nothing is sent and false is returned.
            character.refs.view.RPC(rpc, RpcTarget.All, args);
            return true;
        }

        return false;
    }
}
