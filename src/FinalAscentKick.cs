/*
 * Host kicks that PlayerHandler cannot carry out yet are queued and retried. Remove kicks at once
 * when the actor is registered and a local player exists; otherwise it puts the actor in Pending.
 * Frame then retries the queue and drops actors who have left or gone inactive. Sync clears the
 * queue whenever the room name changes, including leaving a room, so IsPending only reports kicks
 * for the current room.
 */
using System.Collections.Generic;
using Photon.Pun;
using Photon.Realtime;
using UnityEngine;

namespace TrueFinalAscent;

/// Host removal: PlayerHandler.Kick needs the player object registered
/// and the local player alive (a client still loading) - until then
/// the kick waits, per room
#nullable enable
internal static class FinalAscentKick
{
    private const string Tag = "[FinalAscent]";

    private static readonly HashSet<int> Pending = new();
    /// <summary>
    /// A reused buffer of finished actors, removed after the loop because Pending cannot change
    /// while it is being enumerated.
    /// </summary>
    private static readonly List<int> Done = new();
    private static string? _room;

    internal static void Remove(Photon.Realtime.Player who)
    {
        Sync();
        // A ready actor is kicked right away, and any queued entry for it is dropped.
        if (Ready(who.ActorNumber))
        {
            Pending.Remove(who.ActorNumber);
            PlayerHandler.Kick(who.ActorNumber);
        }
        else if (Pending.Add(who.ActorNumber))
            Plugin.Log.LogInfo(Tag + " Actor " + who.ActorNumber
                + " has no PEAK player object yet - the kick follows once it registers.");
    }

    internal static bool IsPending(int actor)
    {
        Sync();
        return Pending.Contains(actor);
    }

    internal static void Frame()
    {
        Sync();
        if (Pending.Count == 0 || PhotonNetwork.CurrentRoom == null) return;
        Done.Clear();
        foreach (var actor in Pending)
        {
            var p = PhotonNetwork.CurrentRoom.GetPlayer(actor);
            // An actor who has left or is inactive is dropped from the queue without a kick.
            if (p == null || p.IsInactive) { Done.Add(actor); continue; }
            if (!Ready(actor)) continue;
            Done.Add(actor);
            Plugin.Log.LogInfo(Tag + " Actor " + actor + " registered - pending kick carried out.");
            PlayerHandler.Kick(actor);
        }
        foreach (var a in Done) Pending.Remove(a);
    }

    /// Registered in this client's PlayerHandler and
    /// there is a LocalPlayer to talk from
    private static bool Ready(int actor)
        => PlayerHandler.GetPlayer(actor) != null && Player.localPlayer != null;

    private static void Sync()
    {
        var room = PhotonNetwork.CurrentRoom == null ? null : PhotonNetwork.CurrentRoom.Name;
        // A null room also differs from a stored name, so leaving a room clears the queue.
        if (room != _room) { _room = room; Pending.Clear(); }
    }
}
