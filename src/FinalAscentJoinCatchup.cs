/*
 * Lets the host, or a player not in a room, call OnJoinedRoom directly on Citadel setup and rope
 * anchor components, including those on inactive GameObjects. Components outside the chain or
 * under a hidden part are skipped. TempleConfig is also skipped while an active chain holds no
 * Citadel. The number of successful calls for each kind is logged.
 */
using System;
using Photon.Pun;
using UnityEngine;

namespace TrueFinalAscent;

/// <summary>
/// Components whose GameObjects were disabled when the room was joined missed their
/// 'OnJoinedRoom'. The host runs these callbacks once more afterwards.
/// </summary>
internal static class FinalAscentJoinCatchup
{
    private const string Tag = "[FinalAscent]";

    internal static void Run()
    {
        // The host only.
        if (PhotonNetwork.InRoom && !PhotonNetwork.IsMasterClient)
        {
            Plugin.Detail("[FinalAscent] Join catch-up is the host's job - nothing happens here.");
            return;
        }
        // TempleConfig is handled before ropes; each Ring call makes its own search of the scene.
        int citadels = Ring<TempleConfig>("Zitadellen-Einrichtung");
        int ropes = Ring<RopeAnchorWithRope>("rope at anchor");
        Plugin.Log.LogInfo($"{Tag} Join catch-up: {citadels} Citadel setup(s) and " +
            $"{ropes} rope(s) caught up. These components act in OnJoinedRoom, " +
            "and whoever is disabled at join misses the call - for us that is almost the whole mountain.");
    }

    /// <summary>
    /// The MonoBehaviourPunCallbacks constraint is what makes OnJoinedRoom callable here.
    /// </summary>
    private static int Ring<T>(string what) where T : MonoBehaviourPunCallbacks
    {
        int ran = 0;
        // Including inactive objects matters, because disabled objects are exactly the ones that
        // missed the callback.
        var all = UnityEngine.Object.FindObjectsByType<T>(FindObjectsInactive.Include, FindObjectsSortMode.None);
        foreach (var component in all)
        {
            if (component == null || FinalAscentChain.OutsideChain(component.transform) ||
                FinalAscentSolo.UnderHidden(component.transform))
            {
                continue;
            }
            // TempleConfig only runs when the active chain holds a Citadel.
            if (component is TempleConfig && FinalAscentChain.Active && !FinalAscentChain.Has(ChainKind.Citadel))
            {
                continue;
            }
            // A failing component is logged and left out of the count, and the loop goes on with
            // the rest.
            try
            {
                component.OnJoinedRoom();
                ran++;
                Plugin.Detail($"[FinalAscent]   {what}: '{component.name}' caught up.");
            }
            catch (Exception exception)
            {
                Plugin.Detail($"[FinalAscent]   {what}: '{component.name}' could not be caught up: {exception.Message}");
            }
        }
        return ran;
    }
}
