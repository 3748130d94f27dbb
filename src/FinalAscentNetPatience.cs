/*
 * Once per second of unscaled time, while the config option is on and no build is running, sets
 * Photon's resend allowance to 15 and its disconnect timeout to 15 s whenever either value
 * differs. Only the first change is logged. Any exception turns the component off.
 */
using System;
using Photon.Pun;
using UnityEngine;

namespace TrueFinalAscent;

/// <summary>
/// Outside the build, raises Photon's resend count and disconnect timeout once a second
/// where they differ, so that packet loss is bridged.
/// </summary>
internal sealed class FinalAscentNetPatience : MonoBehaviour
{
    private const string Tag = "[FinalAscent]";
    private const int Resends = 15;
    private const int PatienceMs = 15000;
    private float _next;
    private bool _told;

    private void Update()
    {
        if (Plugin.NetPatienceOn == null || !Plugin.NetPatienceOn.Value || Time.unscaledTime < _next)
        {
            return;
        }
        // The next check is scheduled before the build check, so polling stays at once a second
        // during a build too.
        _next = Time.unscaledTime + 1f;
        if (FinalAscentBuilder.Building)
        {
            return;
        }
        try
        {
            var peer = PhotonNetwork.NetworkingClient?.LoadBalancingPeer;
            if (peer == null || !PhotonNetwork.IsConnected)
            {
                return;
            }
            // Nothing is written when both values already match, which keeps the check cheap on
            // most seconds.
            if (peer.SentCountAllowance == Resends && peer.DisconnectTimeout == PatienceMs)
            {
                return;
            }
            int resendsWas = peer.SentCountAllowance;
            int timeoutWas = peer.DisconnectTimeout;
            peer.SentCountAllowance = Resends;
            peer.DisconnectTimeout = PatienceMs;
            // _told is per instance, so each component logs only its first change.
            if (!_told)
            {
                _told = true;
                Plugin.Log.LogInfo($"{Tag} Net patience raised: {resendsWas} -> {Resends} " +
                    $"resends, timeout {timeoutWas / 1000}s -> " +
                    $"{PatienceMs / 1000}s. This bridges packet loss, not a " +
                    "real outage - see FinalAscentNetPatience.");
            }
        }
        catch (Exception exception)
        {
            Plugin.Log.LogWarning("[FinalAscent] Net patience could not be set: " + exception.Message);
            // Disabling stops Update for good on this component, with the peer left as it was.
            enabled = false;
        }
    }
}
