/*
 * Lets the local player pull jelly off themselves or a teammate with a 1.5 second hold, and holds
 * heat up while jelly clings. A grip with no Victim is a self pull gated on JellyStuck; otherwise
 * it pulls that Victim and is gated on JellyOn. Two Interaction postfixes feed grips into the
 * game's targeting, and two CharacterAfflictions prefixes keep Hot at or above
 * FinalAscentFlood.JellyFloor while still letting Cold get past that held heat.
 */
using Photon.Pun;
using UnityEngine;
using HarmonyLib;

namespace TrueFinalAscent
{
    internal sealed class FinalAscentJellyGrip : MonoBehaviour, IInteractibleConstant, IInteractible
    {
        internal Character Victim;
        internal int Seed;

        public bool holdOnFinish => false;

        public bool IsInteractible(Character interactor)
        {
            if (interactor == null || !interactor.IsLocal) { return false; }
            return Victim == null ? FinalAscentFlood.JellyStuck > 0 : FinalAscentFlood.JellyOn(Victim);
        }

        public void Interact(Character interactor) { }

        public void HoverEnter() { }
        public void HoverExit() { }

        public Vector3 Center() => transform.position;

        public Transform GetTransform() => transform;

        public string GetInteractionText() => FinalAscentText.Get("jelly.pull");

        public string GetName() => FinalAscentText.Get("jelly.tentacle");

        public bool IsConstantlyInteractable(Character interactor) => true;

        public float GetInteractTime(Character interactor) => 1.5f;

        /// <summary>
        /// Runs once the hold completes; the IsLocal check keeps a remote interactor from firing a
        /// pull.
        /// </summary>
        public void Interact_CastFinished(Character interactor)
        {
            if (interactor == null || !interactor.IsLocal) { return; }
            if (Victim == null)
            {
                FinalAscentFlood.PullJelly();
                return;
            }
            FinalAscentFlood.PullOther(Victim, Seed);
        }

        public void CancelCast(Character interactor) { }

        public void ReleaseInteract(Character interactor) { }
    }

    [HarmonyPatch(typeof(Interaction), "TestItemsStuckToMe")]
    internal static class FinalAscentJellyGripLook
    {
        /// <summary>
        /// Only fills an empty result, so anything the game already found stuck to the player wins
        /// over the self grip.
        /// </summary>
        private static void Postfix(ref IInteractible interactableResult, ref bool __result)
        {
            if (__result) { return; }
            var mine = FinalAscentFlood.JellyGripFor(Character.localCharacter);
            if (mine == null) { return; }
            interactableResult = mine;
            __result = true;
        }
    }

    [HarmonyPatch(typeof(Interaction), "DoInteractableRaycasts")]
    internal static class FinalAscentJellyOtherLook
    {
        [HarmonyPriority(Priority.High)]
        private static void Prefix(float overrideDistance, out bool __state)
        {
            // Records whether the call used the default distance of -1; the postfix swaps in a
            // teammate grip only for those calls.
            __state = overrideDistance == -1f;
        }

        private static void Postfix(ref IInteractible interactableResult, bool __state)
        {
            if (!__state) { return; }
            var mine = FinalAscentFlood.JellyOtherFor(Character.localCharacter, interactableResult);
            if (mine != null) { interactableResult = mine; }
        }
    }

    [HarmonyPatch(typeof(CharacterAfflictions), nameof(CharacterAfflictions.SubtractStatus))]
    internal static class FinalAscentJellyHeatLock
    {
        private static bool Prefix(CharacterAfflictions __instance, CharacterAfflictions.STATUSTYPE statusType, ref float amount)
        {
            if (statusType != CharacterAfflictions.STATUSTYPE.Hot) { return true; }
            var floor = FinalAscentFlood.JellyFloor(__instance);
            if (floor <= 0f) { return true; }
            // Room is the heat that can go before reaching the floor. Example: Hot 0.5 and floor
            // 0.2 give room 0.3; a subtraction of 0.4 becomes Floor(12.001) * 0.025 = 0.3, which
            // lands exactly on the floor.
            var room = __instance.GetCurrentStatus(CharacterAfflictions.STATUSTYPE.Hot) - floor;
            // Less than one 0.025 step is left, so the original is skipped and heat stays put.
            if (room < 0.0249f) { return false; }
            if (amount > room) { amount = Mathf.Floor(room / 0.025f + 0.001f) * 0.025f; }
            return amount > 0f;
        }
    }

    [HarmonyPatch(typeof(CharacterAfflictions), nameof(CharacterAfflictions.AddStatus))]
    [HarmonyPriority(Priority.Last)]
    internal static class FinalAscentJellyColdThrough
    {
        private static void Prefix(CharacterAfflictions __instance, CharacterAfflictions.STATUSTYPE statusType, ref float amount)
        {
            if (statusType != CharacterAfflictions.STATUSTYPE.Cold || amount <= 0f) { return; }
            var cur = __instance.GetCurrentStatus(CharacterAfflictions.STATUSTYPE.Hot);
            var floor = Mathf.Min(FinalAscentFlood.JellyFloor(__instance), cur);
            var mult = Ascents.etcDamageMultiplier;
            // Scaled cold that fits in the heat above the floor is left alone. Otherwise
            // floor/mult is added, so the scaled amount grows by exactly the held heat. Example:
            // Hot 0.3, floor 0.2, mult 1, cold 0.15 exceeds room 0.1 and becomes 0.35.
            if (floor <= 0f || mult <= 0f || amount * mult <= cur - floor) { return; }
            amount += floor / mult;
        }
    }
}
