/*
 * Marks characters as iced for 30 seconds through a Photon RPC, tints their stone renderers pale
 * blue, and, when a petrified statue spawns for an iced character within that window, tints and
 * breaks it. Send broadcasts to all clients in a room or calls the handler directly offline. The
 * handler records Time.time per view ID in a static dictionary shared by Is and Shatter. A
 * Character Awake patch adds the component to the PhotonView object and refreshes the RPC cache so
 * the RPC can be found.
 */
using System.Collections;
using System.Collections.Generic;
using HarmonyLib;
using Peak;
using Photon.Pun;
using UnityEngine;

namespace TrueFinalAscent
{
    public class FinalAscentAvalancheIce : MonoBehaviour
    {
        private const string Tag = "[FinalAscent]";
        /// <summary>
        /// Seconds an ice mark stays valid; used by Is, Shatter and the Thaw delay.
        /// </summary>
        private const float Keep = 30f;

        internal static readonly Color Ice = new Color(0.70f, 0.88f, 1f, 1f);
        /// <summary>
        /// Color property names tried on each material; every one the material has is tinted.
        /// </summary>
        private static readonly string[] Inks = { "_BaseColor", "_Color", "_Color0", "_Tint" };
        /// <summary>
        /// Set after the first tint so the renderer count is logged only once.
        /// </summary>
        private static bool _said;

        /// <summary>
        /// Photon view ID to the Time.time of the last ice mark; a repeated RPC overwrites the time
        /// and restarts the window.
        /// </summary>
        private static readonly Dictionary<int, float> Iced = new Dictionary<int, float>();

        internal static void Send(Character me)
        {
            PhotonView view = me.refs != null ? me.refs.view : null;
            if (view == null) return;

            if (PhotonNetwork.InRoom)
                view.RPC(nameof(RPC_FinalAscentIced), RpcTarget.All);
            else
            {
                FinalAscentAvalancheIce apply = view.GetComponent<FinalAscentAvalancheIce>();
                if (apply != null) apply.RPC_FinalAscentIced();
            }
        }

        [PunRPC]
        public void RPC_FinalAscentIced()
        {
            Character who = GetComponent<Character>();
            // The component sits on the PhotonView object, which may be a parent of the Character.
            if (who == null) who = GetComponentInChildren<Character>();
            if (who == null || who.photonView == null) return;

            Iced[who.photonView.ViewID] = Time.time;
            Tint(Shell(who), true);
            StartCoroutine(Thaw(who));
        }

        /// <summary>
        /// True for 30 seconds after the mark; e.g. marked at 100 s, still iced at 130 s, not at
        /// 130.1 s.
        /// </summary>
        internal static bool Is(Character who) =>
            who != null && who.photonView != null && Iced.TryGetValue(who.photonView.ViewID, out float at) &&
            Time.time - at <= Keep;

        internal static void Shatter(PetrifiedScout statue, int id)
        {
            if (statue == null || !Iced.TryGetValue(id, out float at)) return;
            // The entry is removed even when expired, so each mark can shatter at most one statue.
            Iced.Remove(id);
            if (Time.time - at > Keep) return;

            Tint(statue.GetComponentsInChildren<Renderer>(true), true);

            if (Character.GetCharacterWithPhotonID(id, out Character who)) Tint(Shell(who), false);

            statue.Break();
            // Only the owner of the statue's view destroys the networked object.
            if (statue.photonView != null && statue.photonView.IsMine) PhotonNetwork.Destroy(statue.gameObject);

            Plugin.Log.LogInfo($"{Tag} Avalanche (Nightmare): statue {id} shattered.");
        }

        private IEnumerator Thaw(Character who)
        {
            yield return new WaitForSeconds(Keep);
            // A newer mark keeps Is true, so this earlier coroutine leaves the tint on.
            if (who != null && !Is(who)) Tint(Shell(who), false);
        }

        private static Renderer[] Shell(Character who) =>
            who != null && who.refs != null && who.refs.customization != null && who.refs.customization.refs != null
                ? who.refs.customization.refs.stoneRenderers
                : null;

        // Multiply, not replace: the mesh keeps the stone's own grey.
        private static void Tint(Renderer[] all, bool on)
        {
            if (all == null) return;

            // One block is reused for every renderer; Clear drops the previous renderer's colors
            // before each use.
            MaterialPropertyBlock block = new MaterialPropertyBlock();
            int tinted = 0;
            for (int i = 0; i < all.Length; i++)
            {
                Renderer mesh = all[i];
                if (mesh == null) continue;

                if (!on)
                {
                    // Passing null removes any property block, restoring the material's own
                    // colors.
                    mesh.SetPropertyBlock(null);
                    continue;
                }

                Material material = mesh.sharedMaterial;
                if (material == null) continue;

                block.Clear();
                bool any = false;
                for (int j = 0; j < Inks.Length; j++)
                {
                    if (!material.HasProperty(Inks[j])) continue;
                    // Multiplying scales each channel; e.g. a grey of 0.5 becomes 0.35, 0.44, 0.5.
                    block.SetColor(Inks[j], material.GetColor(Inks[j]) * Ice);
                    any = true;
                }
                if (any)
                {
                    mesh.SetPropertyBlock(block);
                    tinted++;
                }
            }
            if (on && !_said)
            {
                _said = true;
                Plugin.Detail($"{Tag} Avalanche (Nightmare): ice color on {tinted} of {all.Length} renderers.");
            }
        }
    }

    [HarmonyPatch(typeof(Character), "Awake")]
    internal static class FinalAscentAvalancheIceAttach
    {
        private static void Postfix(Character __instance)
        {
            PhotonView view = __instance.GetComponentInParent<PhotonView>();
            if (view == null || view.GetComponent<FinalAscentAvalancheIce>() != null) return;

            view.gameObject.AddComponent<FinalAscentAvalancheIce>();

            // Lets Photon find the PunRPC methods of the newly added component.
            view.RefreshRpcMonoBehaviourCache();
        }
    }

    [HarmonyPatch(typeof(PetrifiedScout), "RPC_SpawnPetrifiedScout")]
    internal static class FinalAscentAvalancheIceShatter
    {
        private static void Postfix(PetrifiedScout __instance, int characterID)
        {
            FinalAscentAvalancheIce.Shatter(__instance, characterID);
        }
    }
}
