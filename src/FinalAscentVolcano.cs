/*
 * Holds the state of each falling volcano block and routes a float array sent over Photon to
 * FinalAscentVolcano.Fell. A Harmony postfix on Character's Awake adds the receiver to the
 * character's PhotonView, then refreshes that view's RPC cache so the RPC can reach the new
 * component.
 */
using BepInEx;
using HarmonyLib;
using Photon.Pun;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace TrueFinalAscent
{
    internal sealed class FinalAscentVolcanoRock
    {
        /// <summary>Where the block comes down.</summary>
        internal Vector3 Land;
        internal Vector3 Start;
        /// <summary>How big the block is.</summary>
        internal float Size;
        internal int Seed;
        internal float SpawnAt;
        internal float LandAt;
        internal float MarkFrom;
        /// <summary>Whether the block is standing in the world.</summary>
        internal bool Spawned;
        /// <summary>Whether the block has come down.</summary>
        internal bool Landed;
        internal bool Whooshed;
        internal AudioSource Whoosh;
        internal GameObject Body;
        internal Quaternion Turn;
        internal Vector3 Axis;
        internal float Spin;
        internal float NextPuff;
        internal Mesh Mark;
        internal Color[] Tones;
        internal float[] Rings;
        internal bool[] Ground;

        public FinalAscentVolcanoRock()
        {
        }
    }

    public class FinalAscentVolcanoSync : MonoBehaviour
    {
        [PunRPC]
        public void RPC_FinalAscentVolcanoRocks(float[] pack)
        {
            FinalAscentVolcano.Fell(pack);
        }
    }

    [HarmonyPatch(typeof(Character), "Awake")]
    internal static class FinalAscentVolcanoAttach
    {
        private static void Postfix(Character __instance)
        {
            PhotonView view = __instance.GetComponentInParent<PhotonView>();
            // Skips characters with no PhotonView above them, and views that already carry the
            // receiver, so each view gets only one component even when several characters share
            // it.
            if (view == null || view.GetComponent<FinalAscentVolcanoSync>() != null)
            {
                return;
            }

            view.gameObject.AddComponent<FinalAscentVolcanoSync>();
            // PhotonView caches which components carry RPCs, so the component added here stays
            // unknown to it until this refresh.
            view.RefreshRpcMonoBehaviourCache();
        }
    }
}
