using ExitGames.Client.Photon;
using Photon.Pun;
using Photon.Realtime;
using UnityEngine;

namespace TrueFinalAscent;
using Player = Photon.Realtime.Player;

/// <summary>
/// Watches the room while the run is active: anyone who leaves is written to the roster at once, tomb keys are applied,
/// other players' counter packs are noted, and a client that becomes host takes over the host duties.
/// </summary>
internal sealed class FinalAscentLeaveWatch : IInRoomCallbacks
{
    private static FinalAscentLeaveWatch _hooked;

    internal static void Begin()
    {
        if (_hooked == null)
        {
            _hooked = new FinalAscentLeaveWatch();
            PhotonNetwork.AddCallbackTarget(_hooked);
        }
    }

    /// <summary>
    /// Only the host commits, because only the host may write the roster.
    /// </summary>
    public void OnPlayerLeftRoom(Player otherPlayer)
    {
        if (!FinalAscent.Active || !PhotonNetwork.IsMasterClient)
        {
            return;
        }
        Plugin.Log.LogInfo("[FinalAscent] " + otherPlayer.NickName + " left the room - roster is committed immediately.");
        FinalAscentRoster.Flush();
    }

    /// <summary>
    /// Left empty on purpose: the interface requires it, and the tick picks newcomers up.
    /// </summary>
    public void OnPlayerEnteredRoom(Player newPlayer) { /* nothing; roster waits for the next tick */ }

    public void OnRoomPropertiesUpdate(Hashtable propertiesThatChanged)
    {
        // Everyone watches the tomb keys, not only the host.
        if (propertiesThatChanged == null)
        {
            return;
        }
        foreach (object key in propertiesThatChanged.Keys)
        {
            // One tomb key is enough to apply all of them, so the loop stops at the first match.
            if (key is string name && name.StartsWith("FAtomb"))
            {
                FinalAscentTombGate.ApplyFromRoom();
                return;
            }
        }
    }

    public void OnPlayerPropertiesUpdate(Player targetPlayer, Hashtable changedProps)
    {
        // Counter packs of other players are noted per session, so what they accrued before a restart still counts.
        if (changedProps == null || targetPlayer == null || targetPlayer.IsLocal || FinalAscentPropGuard.Foreign(targetPlayer))
        {
            return;
        }
        if (changedProps.TryGetValue("APOST", out object apo))
        {
            // A value that is not a string reaches Note as null, which Note ignores.
            FinalAscentStatsCarry.Note("APOST", FinalAscentApoStats.Run, targetPlayer, apo as string);
        }
        if (changedProps.TryGetValue("FAdst", out object daily))
        {
            FinalAscentStatsCarry.Note("FAdst", FinalAscentDailyRun.Run, targetPlayer, daily as string);
        }
    }

    /// <summary>
    /// The new host takes over scout handling, starts the health watch and publishes the roster at
    /// once, with no wait for the next 30-second tick.
    /// </summary>
    public void OnMasterClientSwitched(Player newMasterClient)
    {
        // Only the client that just became host acts.
        if (newMasterClient == null || !newMasterClient.IsLocal)
        {
            return;
        }
        // View IDs left behind by departed clients are swept before anything new is issued.
        int swept = FinalAscentViewIDs.SweepDead("Hostwechsel");
        Plugin.Log.LogInfo($"[FinalAscent] Became host ({PhotonNetwork.PlayerList.Length} players) - {swept} dead view IDs swept.");
        FinalAscentScoutHunt.Adopt();
        FinalAscentScoutWatch.Adopt();
        FinalAscentHostHealth.Begin();
        FinalAscentRoster.Flush();
    }
}
