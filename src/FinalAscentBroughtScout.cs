using ExitGames.Client.Photon;
using Photon.Pun;
using Photon.Realtime;
using UnityEngine;

namespace TrueFinalAscent;

/// <summary>Keeps a scoutmaster's view ID in the room under a given key, so it can be recalled later.</summary>
internal static class FinalAscentBroughtScout
{
    /// <summary>The room itself keeps the ID; only the host writes it.</summary>
    internal static void Remember(string key, int id)
    {
        // A negative ID is never stored.
        if (id >= 0 && PhotonNetwork.InRoom && PhotonNetwork.IsMasterClient)
        {
            PhotonNetwork.CurrentRoom.SetCustomProperties(new Hashtable { { key, id } });
        }
    }

    /// <summary>Clears the key, but only while it still holds this ID.</summary>
    internal static void Forget(string key, int id)
    {
        if (PhotonNetwork.InRoom && PhotonNetwork.IsMasterClient && PhotonNetwork.CurrentRoom != null
            && PhotonNetwork.CurrentRoom.CustomProperties.TryGetValue(key, out object value) && value is int held && held == id)
        {
            PhotonNetwork.CurrentRoom.SetCustomProperties(new Hashtable { { key, null } });
        }
    }

    /// <summary>The remembered ID if it still belongs to a scoutmaster, otherwise -1.</summary>
    internal static int Recall(string key)
    {
        if (PhotonNetwork.InRoom && PhotonNetwork.CurrentRoom != null
            && PhotonNetwork.CurrentRoom.CustomProperties.TryGetValue(key, out object value) && value is int id)
        {
        }
        else
        {
            return -1;
        }
        PhotonView view = PhotonView.Find(id);
        Character alive = view != null ? view.GetComponent<Character>() : null;
        // Either scoutmaster flag counts. A view that is gone or is no scoutmaster has its stale
        // key cleared on the way.
        if (alive == null || (!alive.isScoutmaster && !(alive.data != null && alive.data.isScoutmaster)))
        {
            Forget(key, id);
            return -1;
        }
        return id;
    }
}
