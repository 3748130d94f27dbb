using System;
using System.Collections.Generic;
using ExitGames.Client.Photon;
using Photon.Pun;
using Photon.Realtime;
using UnityEngine;

namespace TrueFinalAscent;

/// <summary>
/// The ghost vote's two sticky punishments: a cactus ball dropped onto the chosen climber and a
/// tick that bites on. Both are room objects, which only the master may create, so a client
/// that draws one asks the master with an event; the master drops it onto that climber. Ticks
/// that still hang on a climber who died are taken off again.
/// </summary>
internal static class FinalAscentGhostStick
{
    private const string Tag = "[FinalAscent]";

    /// <summary>The event a client raises to ask the master for a sticky thing.</summary>
    internal const byte EventCode = 157;

    internal const string BallPrefab = "0_Items/CactusBall";
    // The game's tick is its Bugfix item.
    internal const string TickPrefab = "0_Items/Bugfix";

    private const int KindBall = 0;
    private const int KindTick = 1;

    /// <summary>Height above the climber's centre that the thing is dropped from.</summary>
    private const float Above = 1.2f;

    private static bool _listening;
    private static float _sweepAt;

    /// <summary>Starts hearing the clients' requests. Safe to call again.</summary>
    internal static void Listen()
    {
        if (_listening) return;
        _listening = true;
        PhotonNetwork.AddCallbackTarget(new Ear());
    }

    /// <summary>Drops a cactus ball onto a climber.</summary>
    internal static void CactusBall(Character who) => Ask(who, KindBall);

    /// <summary>Sets a tick onto a climber.</summary>
    internal static void Tick(Character who) => Ask(who, KindTick);

    /// <summary>
    /// Takes the ticks off every dead climber. The master does it, once a second, through the
    /// tick's own removal call, so it happens on every client.
    /// </summary>
    internal static void DropFromDead()
    {
        if (PhotonNetwork.InRoom && !PhotonNetwork.IsMasterClient) return;
        if (Time.time < _sweepAt) return;
        _sweepAt = Time.time + 1f;
        List<Bugfix> loose = null;
        foreach (KeyValuePair<Bugfix, Character> pair in Bugfix.AllAttachedBugs)
        {
            Character host = pair.Value;
            if (pair.Key == null || host == null || host.data == null || !host.data.dead) continue;
            (loose ??= new List<Bugfix>()).Add(pair.Key);
        }
        if (loose == null) return;
        foreach (Bugfix bug in loose)
        {
            PhotonView view = bug != null ? bug.GetComponent<PhotonView>() : null;
            if (view != null) view.RPC("RPCA_Remove", RpcTarget.All);
        }
        Plugin.Log.LogInfo($"{Tag} Ghost stick: {loose.Count} tick(s) fall off the dead.");
    }

    private static void Ask(Character who, int kind)
    {
        if (who == null || who.photonView == null) return;
        if (!PhotonNetwork.InRoom || PhotonNetwork.IsMasterClient)
        {
            Drop(who, kind);
            return;
        }
        PhotonNetwork.RaiseEvent(EventCode, new object[] { kind, who.photonView.ViewID },
            new RaiseEventOptions { Receivers = ReceiverGroup.MasterClient }, SendOptions.SendReliable);
    }

    private static void Drop(Character who, int kind)
    {
        string prefab = kind == KindTick ? TickPrefab : BallPrefab;
        Vector3 at = who.Center + Vector3.up * Above;
        try
        {
            GameObject made = PhotonNetwork.InstantiateRoomObject(prefab, at, Quaternion.identity, 0, null);
            Plugin.Log.LogInfo($"{Tag} Ghost stick: {(kind == KindTick ? "tick" : "cactus ball")} "
                + (made != null ? "" : "NOT (creation failed) ") + $"for {who.name} at {FinalAscentBuilder.Fmt(at)}.");
        }
        catch (Exception e)
        {
            Plugin.Log.LogWarning($"{Tag} Ghost stick: {prefab} failed ({e.Message}).");
        }
    }

    private sealed class Ear : IOnEventCallback
    {
        public void OnEvent(EventData photonEvent)
        {
            if (photonEvent.Code != EventCode || !PhotonNetwork.IsMasterClient) return;
            if (!(photonEvent.CustomData is object[] body) || body.Length != 2 || !(body[0] is int kind) || !(body[1] is int id)) return;
            PhotonView view = PhotonNetwork.GetPhotonView(id);
            Character who = view != null ? view.GetComponent<Character>() : null;
            // Only a climber may be the target, and only the one who asked.
            if (who == null || view.OwnerActorNr != photonEvent.Sender) return;
            Drop(who, kind);
        }
    }
}
