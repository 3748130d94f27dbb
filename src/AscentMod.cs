/*
 * Harmony patches that hook game code into a flood mechanic. While the flood is active, the local
 * character's jetpack is refused inside the covered area, and received sync data passes each
 * character's vertical velocity to the flood. Each character with a PhotonView in its parents gets
 * one tow sync component.
 */
using BepInEx;
using HarmonyLib;
using Photon.Pun;
using Photon.Realtime;
using UnityEngine;
using Zorro.Core;

namespace TrueFinalAscent
{
    [HarmonyPatch(typeof(CharacterMovement), "TryJetpack")]
    internal static class FinalAscentFloodJetpack
    {
        /// <summary>
        /// Starting at -10 keeps early frames from reading as blocked on the previous frame.
        /// </summary>
        static int _blockedFrame = -10;
        static bool Prefix(Character ___character, ref bool __result)
        {
            if (!Blocks(___character)) return true;
            __result = false;
            return false;
        }

        internal static bool Blocks(Character who)
        {
            if (!FinalAscentFlood.Active || who == null || !who.IsLocal) return false;
            // A block lasts while it repeats every frame, even outside the covered area: blocked
            // at frame 100, frame 101 stays blocked because 100 is not below 100.
            if (!FinalAscentFlood.Covers(who.Center) && _blockedFrame < Time.frameCount - 1) return false;
            _blockedFrame = Time.frameCount;
            return true;
        }
    }

    [HarmonyPatch(typeof(CharacterSyncer), "OnDataReceived")]
    internal static class FinalAscentFloodHeard
    {
        static void Postfix(CharacterSyncData data, Character ___m_character)
        {
            if (FinalAscentFlood.Active) FinalAscentFlood.Hear(___m_character, data.averageVelocity.y);
        }
    }

    [HarmonyPatch(typeof(Character), "Awake")]
    internal static class FinalAscentFloodTowAttach
    {
        static void Postfix(Character __instance)
        {
            PhotonView view = __instance.GetComponentInParent<PhotonView>();
            if (view == null || view.GetComponent<FinalAscentFloodTowSync>() != null) return;
            view.gameObject.AddComponent<FinalAscentFloodTowSync>();
            // The cache is rebuilt so Photon sees the added component's RPC methods.
            view.RefreshRpcMonoBehaviourCache();
        }
    }
}
