/*
 * Carries the food and ravenous RPCs and hooks them into the game. FinalAscentFoodAttach adds the
 * RPC component to each character's PhotonView at Awake and refreshes the view's RPC cache so PUN
 * finds the new methods. Each RPC hands its arguments straight to the garden, food look, frenzy or
 * ravenous code. FinalAscentFoodPrompt hides the interact name row whenever the current
 * interactable is a FinalAscentFood or a FinalAscentBerryBush.
 */
using HarmonyLib;
using Photon.Pun;
using UnityEngine;
using Zorro.Core;

namespace TrueFinalAscent
{
    // The food RPCs live on the player's PhotonView; their signatures (and
    // those of the "X" partners) are the wire format.
    public class FinalAscentFoodSync : MonoBehaviour
    {
        [PunRPC]
        public void RPC_FinalAscentFoodRain(float[] spots, byte[] looks, int[] ids)
        {
            // Null items means every piece is plain food.
            FinalAscentFoodLook.Spawn(spots, looks, ids, null);
        }

        // kinds[i]: 0 = shroom, 1 = berry bush, 2 = dynamite.
        [PunRPC]
        public void RPC_FinalAscentFoodGrow(float[] spots, byte[] kinds, byte[] looks,
            int[] ids, int[] masks)
        {
            // The same Plant as the X partner, with items left null so every plot carries none.
            FinalAscentFoodGarden.Plant(spots, kinds, looks, ids, masks, null);
        }

        // `id` names the plot; `slot` is the bunch on a bush (-1 for a shroom
        // or the boomshroom).
        [PunRPC]
        public void RPC_FinalAscentFoodEaten(int id, int slot, Vector3 at, bool boom)
        {
            // Every client passes the plot id, the bunch slot, the position and the boom flag to
            // the frenzy.
            FinalAscentFoodFrenzy.Heard(id, slot, at, boom);
        }

        // The …X partners carry per-plot ravenous picks.
        [PunRPC]
        public void RPC_FinalAscentFoodRainX(float[] spots, byte[] looks, int[] ids, int[] items)
        {
            FinalAscentFoodLook.Spawn(spots, looks, ids, items);
        }

        [PunRPC]
        public void RPC_FinalAscentFoodGrowX(float[] spots, byte[] kinds, byte[] looks,
            int[] ids, int[] masks, int[] items)
        {
            FinalAscentFoodGarden.Plant(spots, kinds, looks, ids, masks, items);
        }

        // Ravenous RPCs on the player prefab → the shared hungry brain.
        [PunRPC]
        public void RPC_FinalAscentRavenousBite(int eater) { FinalAscentRavenous.Bitten(Owner(), eater); }

        /// <summary>
        /// The owner is the character this view belongs to; the eater arrives as an int argument.
        /// </summary>
        [PunRPC]
        public void RPC_FinalAscentRavenousEaten(int eater, Vector3 at) { FinalAscentRavenous.Eaten(Owner(), eater, at); }

        // PEAK usually puts the Character on the root, but be lenient when
        // a rig ever nests it on a body bone.
        private Character Owner()
        {
            // Returns null when neither the object nor any child has a Character.
            Character found = GetComponent<Character>();
            return found != null ? found : GetComponentInChildren<Character>();
        }
    }

    // While the prompt belongs to our food or bush, hide the interact name
    // row; every other interactable keeps its own.
    [HarmonyPatch(typeof(GUIManager), nameof(GUIManager.RefreshInteractablePrompt))]
    internal static class FinalAscentFoodPrompt
    {
        /// <summary>
        /// Looked up once by reflection. If the getter isn't found, Current is null and shown stays
        /// null, so nothing is hidden.
        /// </summary>
        static readonly System.Reflection.MethodInfo Current
            = HarmonyLib.AccessTools.PropertyGetter(typeof(GUIManager), "currentInteractable");

        static void Postfix(GUIManager __instance)
        {
            object shown = Current != null ? Current.Invoke(__instance, null) : null;
            if (__instance.interactName == null) return;
            if (shown is FinalAscentFood || shown is FinalAscentBerryBush)
                __instance.interactName.SetActive(false);
        }
    }

    /// Added at Awake, before anything needs it, and the view's RPC cache
    /// is refreshed so it sees the new component.
    [HarmonyPatch(typeof(Character), "Awake")]
    internal static class FinalAscentFoodAttach
    {
        static void Postfix(Character __instance)
        {
            PhotonView view = __instance.GetComponentInParent<PhotonView>();
            // Characters with no view among their parents are skipped, as are views that already
            // carry the component, so a second Awake adds nothing.
            if (view == null || view.GetComponent<FinalAscentFoodSync>() != null) return;
            view.gameObject.AddComponent<FinalAscentFoodSync>();
            view.RefreshRpcMonoBehaviourCache();
        }
    }
}
