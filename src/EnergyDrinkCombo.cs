using System;
using System.Collections;
using BepInEx.Logging;
using HarmonyLib;
using Peak.Afflictions;
using UnityEngine;

namespace TrueFinalAscent
{
    // Drinking an energy drink while an energy drink effect is already running on the local
    // character triggers a combo. The player gets a fresh 13-second Energy effect and 13
    // seconds of infinite stamina. Afterwards, drowsiness builds up by 0.1 per second for ten
    // seconds.
    //
    // The combo is off when its setting is off and during ranked daily runs. Additions
    // arriving by RPC, and the combo's own additions, pass through unchanged.
    [HarmonyPatch(typeof(CharacterAfflictions), "AddAffliction", new Type[] { typeof(Affliction), typeof(bool) })]
    internal static class EnergyDrinkComboPatch
    {
        // This is set only while the combo adds its own afflictions, so those additions pass
        // through the prefix.
        internal static bool SuppressCombo;

        private static bool Prefix(CharacterAfflictions __instance, Affliction affliction, bool fromRPC)
        {
            // A missing config entry counts as on.
            if (!(Plugin.EnergyComboOn?.Value ?? true) || FinalAscentDailyRun.Ranked)
            {
                return true;
            }

            if (SuppressCombo || fromRPC || affliction == null)
            {
                return true;
            }

            if (affliction.GetAfflictionType() != Affliction.AfflictionType.FasterBoi)
            {
                return true;
            }

            if (__instance.character == null || !__instance.character.IsLocal)
            {
                return true;
            }

            // Only a drink taken while an Energy effect is already running triggers the combo. A
            // first drink passes through unchanged.
            if (!__instance.HasAfflictionType(Affliction.AfflictionType.FasterBoi, out Affliction _))
            {
                return true;
            }

            EnergyDrinkComboEffect.Trigger(__instance, affliction);
            // Returning false drops the incoming drink; the combo adds a stretched copy of it
            // instead.
            return false;
        }
    }

    internal class EnergyDrinkComboEffect : MonoBehaviour
    {
        private const float ComboSeconds = 13f;

        private static EnergyDrinkComboEffect _instance;

        private void Awake()
        {
            // The last Awake wins. Trigger skips the combo while no instance exists.
            _instance = this;
        }

        public static void Trigger(CharacterAfflictions afflictions, Affliction incomingEnergyDrink)
        {
            if (_instance == null)
            {
                Plugin.Log?.LogWarning("EnergyDrinkComboEffect not ready, combo skipped.");
                return;
            }

            FinalAscentBadgeMoves.Combo(afflictions != null ? afflictions.character : null);
            _instance.StartCoroutine(_instance.ComboRoutine(afflictions, incomingEnergyDrink));
        }

        private IEnumerator ComboRoutine(CharacterAfflictions afflictions, Affliction incomingEnergyDrink)
        {
            // A copy of the incoming energy drink, stretched to ComboSeconds, plus infinite
            // stamina for the same time.
            Affliction_FasterBoi energyCopy = (Affliction_FasterBoi)incomingEnergyDrink.Copy();
            energyCopy.totalTime = ComboSeconds;

            // Without this flag, the copy would reach the prefix while an Energy effect is running
            // and trigger the combo again. The finally block clears the flag even if an addition
            // throws.
            EnergyDrinkComboPatch.SuppressCombo = true;
            try
            {
                afflictions.AddAffliction(energyCopy, false);
                afflictions.AddAffliction(new Affliction_InfiniteStamina(ComboSeconds), false);
            }
            finally
            {
                EnergyDrinkComboPatch.SuppressCombo = false;
            }

            Plugin.Log?.LogInfo($"Energy combo: {ComboSeconds:0}s Energy + Rainbow Stamina activated.");

            // The coroutine runs on _instance, so it stops if that object is disabled or
            // destroyed.
            yield return new WaitForSeconds(ComboSeconds);

            // Afterwards, drowsiness builds up by 0.1 per second for ten seconds.
            for (int i = 0; i < 10; i++)
            {
                // The loop ends early once the afflictions or the character are gone.
                if (afflictions == null || afflictions.character == null)
                {
                    yield break;
                }

                // Ten ticks of 0.1 add 1.0 drowsiness in all.
                afflictions.AddStatus(CharacterAfflictions.STATUSTYPE.Drowsy, 0.1f, false, true, true, false, false);
                yield return new WaitForSeconds(1f);
            }

            Plugin.Log?.LogInfo("Energy combo: sleep build-up finished (100).");
        }
    }
}
