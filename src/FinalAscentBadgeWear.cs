using System;
using ExitGames.Client.Photon;
using Photon.Pun;

namespace TrueFinalAscent;

/// <summary>
/// Tells the room which badge board the local player wears - the game's own sash or the TFA
/// one - and how many TFA badges it holds, as a player property that travels with the player.
/// </summary>
internal static class FinalAscentBadgeWear
{
    /// <summary>The player property: "peak", or "tfa:won/all".</summary>
    internal const string PlayerKey = "FAsash";

    /// <summary>What was last published, so an unchanged value is not sent again.</summary>
    internal static string Last { get; private set; } = "";

    /// <summary>The value for the local player's sash as it stands now.</summary>
    internal static string Value()
    {
        if (!FinalAscentBadges.WearTfa) return "peak";
        int won = 0;
        int all = 0;
        foreach (FinalAscentBadge badge in FinalAscentBadges.All)
        {
            if (!FinalAscentBadges.Counts(badge)) continue;
            all++;
            if (FinalAscentBadges.Owned(badge)) won++;
        }
        return "tfa:" + won + "/" + all;
    }

    /// <summary>Sets the property on the local player when in a room and when it changed.</summary>
    internal static void Publish()
    {
        try
        {
            string value = Value();
            if (!PhotonNetwork.InRoom || PhotonNetwork.LocalPlayer == null) return;
            if (value == Last) return;
            PhotonNetwork.LocalPlayer.SetCustomProperties(new Hashtable { { PlayerKey, value } });
            Last = value;
        }
        catch (Exception e)
        {
            Plugin.Log.LogWarning($"[FinalAscent] Badge sash not published ({e.Message}).");
        }
    }
}
