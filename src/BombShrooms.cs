/*
 * Sets off bomb shrooms and keeps them in step across clients. A fuse component fires its
 * TriggerEvent once. That happens when a living, full-size character, decided by the local client,
 * enters the trigger, or when Ignite is called. Harmony patches send every Trigger and
 * TriggerEntered call on a fused object through Ignite, except the call Burst makes while Firing
 * is set. Another patch lets item collisions count only for items the local client owns. RPC
 * methods on a component added to each character's PhotonView pass sown, removed and popped bombs
 * to FinalAscentShroomBombs.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using Photon.Pun;
using UnityEngine;
using Zorro.Core;

namespace TrueFinalAscent
{
    internal sealed class FinalAscentBombFuse : MonoBehaviour
    {
        internal TriggerEvent Wick;
        internal bool Api;
        internal int Id;

        private bool _spent;

        internal bool Spent => _spent;

        internal static bool Firing;

        /// <summary>
        /// The checks run in order and any failure leaves the bomb untouched. The poison deed is
        /// recorded only when the entering character is local, and Told then receives this bomb's
        /// Id.
        /// </summary>
        private void OnTriggerEnter(Collider other)
        {
            if (_spent || other == null || other.isTrigger) return;
            if (!CharacterRagdoll.TryGetCharacterFromCollider(other, out Character who)) return;
            if (who == null || who.data == null || who.data.dead) return;
            if (!Decides(who)) return;
            if (FinalAscentSizeWorld.Tiny(who)) return;
            if (FinalAscentWeatherApi.Spares(who, "poison")) return;

            if (!Burst()) return;
            if (who.IsLocal)
            {
                if (Api) FinalAscentWeatherApi.Blame("poison", 5f);
                else FinalAscentWeatherApi.Deed("poison", 202, 1f);
            }
            FinalAscentShroomBombs.Told(Id);
        }

        /// <summary>
        /// A character is handled by the client that owns it, as the local player or through its
        /// own PhotonView, so a remote player's entry is left to that player's client.
        /// </summary>
        private static bool Decides(Character who)
        {
            if (who.IsLocal) return true;
            PhotonView view = who.refs == null ? null : who.refs.view;
            return view != null && view.IsMine;
        }

        internal void Ignite()
        {
            if (!Burst()) return;
            FinalAscentShroomBombs.Told(Id);
        }

        /// <summary>
        /// Marks the fuse spent before triggering, so a nested call during Trigger returns false.
        /// Firing is set only while Trigger runs and is cleared in finally even if Trigger throws.
        /// </summary>
        internal bool Burst()
        {
            if (_spent || Wick == null || GameUtils.instance == null) return false;
            _spent = true;
            Firing = true;
            try { Wick.Trigger(); }
            catch (Exception e)
            {
                Plugin.Log.LogWarning($"[FinalAscent] Bomb shroom '{name}' did not ignite: {e.Message}");
            }
            finally { Firing = false; }
            return true;
        }
    }

    [HarmonyLib.HarmonyPatch]
    internal static class FinalAscentBombRelay
    {
        private static IEnumerable<MethodBase> TargetMethods()
        {
            yield return HarmonyLib.AccessTools.Method(typeof(TriggerEvent), "Trigger");
            yield return HarmonyLib.AccessTools.Method(typeof(TriggerEvent), "TriggerEntered");
        }

        /// <summary>
        /// Returning false skips the original method. Because Firing is set, Burst's own Trigger
        /// call passes through here instead of coming back into Ignite.
        /// </summary>
        private static bool Prefix(TriggerEvent __instance)
        {
            if (FinalAscentBombFuse.Firing) return true;
            FinalAscentBombFuse fuse = __instance.GetComponent<FinalAscentBombFuse>();
            if (fuse == null) return true;
            fuse.Ignite();
            return false;
        }
    }

    [HarmonyLib.HarmonyPatch(typeof(EventOnItemCollision), "OnCollisionEnter")]
    internal static class FinalAscentBombItemHit
    {
        private static bool Prefix(EventOnItemCollision __instance, Collision collision)
        {
            if (collision == null) return true;
            if (__instance.GetComponentInParent<FinalAscentBombFuse>() == null) return true;

            Item item = collision.gameObject == null
                ? null : collision.gameObject.GetComponentInParent<Item>();
            // Collisions on a bomb count only when the hitting object has an Item whose PhotonView
            // the local client owns; all other collisions are dropped.
            return item != null && item.photonView != null && item.photonView.IsMine;
        }
    }

    public class FinalAscentBombSync : MonoBehaviour
    {
        [PunRPC]
        public void RPC_FinalAscentBombs(float[] spots, byte[] kinds, int first, int stage)
        {
            FinalAscentShroomBombs.Sow(spots, kinds, first, stage);
        }

        [PunRPC]
        public void RPC_FinalAscentBombsGone(int[] ids)
        {
            FinalAscentShroomBombs.Uproot(ids);
        }

        [PunRPC]
        public void RPC_FinalAscentBombPop(int id)
        {
            FinalAscentShroomBombs.Burst(id);
        }
    }

    [HarmonyLib.HarmonyPatch(typeof(Character), "Awake")]
    internal static class FinalAscentBombAttach
    {
        private static void Postfix(Character __instance)
        {
            PhotonView view = __instance.GetComponentInParent<PhotonView>();
            if (view == null || view.GetComponent<FinalAscentBombSync>() != null) return;

            view.gameObject.AddComponent<FinalAscentBombSync>();
            // Refreshes Photon's RPC cache so the component added here can receive RPCs.
            view.RefreshRpcMonoBehaviourCache();
        }
    }
}
