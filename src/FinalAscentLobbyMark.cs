using HarmonyLib;
using Photon.Pun;
using Steamworks;

namespace TrueFinalAscent;

/// The lobby says whether Final Ascent is on - as
/// steam lobby data
[HarmonyPatch(typeof(SteamLobbyHandler), "SetLobbyData")]
#nullable enable
internal static class FinalAscentLobbyMark
{
    private const string Key = "TFA";

    private static void Postfix(SteamLobbyHandler __instance)
    {
        if (PhotonNetwork.OfflineMode || !PhotonNetwork.InRoom
            || __instance.LobbySteamId == CSteamID.Nil) return;
        // An empty value instead of removing the key marks a lobby as not running the mode.
        SteamMatchmaking.SetLobbyData(__instance.LobbySteamId, Key,
            FinalAscent.Active ? "1" : "");
    }

    /// Menu-side view, outside a room: the current
    /// lobby's mark
    internal static bool Says
    {
        get
        {
            // Inside a room the lobby mark is not read; it is only used from the menu.
            if (PhotonNetwork.InRoom) return false;
            var lobbies = GameHandler.GetService<SteamLobbyHandler>();
            return lobbies != null && lobbies.LobbySteamId != CSteamID.Nil
                && SteamMatchmaking.GetLobbyData(lobbies.LobbySteamId, Key) == "1";
        }
    }
}
