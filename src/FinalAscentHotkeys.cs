using System;
using System.Collections.Generic;
using System.Reflection.Emit;
using BepInEx.Logging;
using ExitGames.Client.Photon;
using HarmonyLib;
using Peak.Afflictions;
using Photon.Pun;
using Photon.Realtime;
using UnityEngine;
using UnityEngine.InputSystem;
using Zorro.Core;

namespace TrueFinalAscent
{
    /// <summary>
    /// A kick hotkey (default F). The kick itself is the game's own: sending RPCA_Kick is
    /// what the vanilla kick input does, so other players and animations follow the same
    /// paths.
    /// </summary>
    public class KickHotkey : MonoBehaviour
    {
        private ManualLogSource _log;
        private readonly Dictionary<Character, float> _kickResetTimers = new Dictionary<Character, float>();

        // The host's setting rides the room properties, and everyone in the room obeys it.
        internal const string RoomKey = "TFAkick";

        // The game's own kick rules plus a minimum-stamina gate.
        private const float MinStaminaToKick = 0.005f;
        private const float KickAnimationDuration = 1f;

        /// <summary>
        /// Starts ten seconds in the past so the very first share is not held back by the
        /// two-second gap.
        /// </summary>
        private static float _sharedAt = -10f;

        void Awake()
        {
            _log = Plugin.Log;
        }

        void Update()
        {
            ResetStuckKickFlags();
            // A missing config entry counts as switched on.
            bool ownOn = Plugin.KickHotkeyOn == null || Plugin.KickHotkeyOn.Value;

            // The host keeps the room property in step with its own setting.
            ShareSetting(ownOn);
            if (!ownOn || !HostAllows()) return;

            Key key = Plugin.KickKey == null ? Key.F : Plugin.KickKey.Value;

            // The default key is left alone while the dark sky wants it.
            if (key == Key.F && FinalAscentDarkSky.Wanted) return;

            if (key != Key.None && Keyboard.current != null
                && Keyboard.current[key].wasPressedThisFrame)
            {
                TryKick();
            }
        }

        // Only the host writes the setting, and at most once every two seconds.
        private static void ShareSetting(bool own)
        {
            if (!PhotonNetwork.InRoom || !PhotonNetwork.IsMasterClient
                || PhotonNetwork.CurrentRoom == null
                || PhotonNetwork.CurrentRoom.CustomProperties == null) return;
            // Writing only on a change keeps the room properties from being resent every frame.
            if (PhotonNetwork.CurrentRoom.CustomProperties.TryGetValue(RoomKey, out object shared)
                && shared is bool && (bool)shared == own) return;
            // Unscaled time keeps the two-second spacing even while the game's time scale is
            // changed.
            if (Time.unscaledTime < _sharedAt + 2f) return;
            _sharedAt = Time.unscaledTime;
            Room room = PhotonNetwork.CurrentRoom;
            var props = new Hashtable();
            props.Add(RoomKey, own);
            room.SetCustomProperties(props);
        }

        private static bool HostAllows()
        {
            if (!PhotonNetwork.InRoom || PhotonNetwork.CurrentRoom == null
                || PhotonNetwork.CurrentRoom.CustomProperties == null) return true;
            // Outside a room, or while the host has not yet shared a value, the hotkey is allowed.
            if (PhotonNetwork.CurrentRoom.CustomProperties.TryGetValue(RoomKey, out object shared)
                && shared is bool) return (bool)shared;
            return true;
        }

        /// <summary>
        /// A kick flag the game failed to clear would leave a character unable to act; after
        /// the kick animation's time, any stuck kick flag is released, for every character.
        /// </summary>
        private void ResetStuckKickFlags()
        {
            // Every character is checked, remote ones included, so a stuck flag is cleared on
            // every client.
            List<Character> allCharacters = PlayerHandler.GetAllPlayerCharacters();

            for (int i = 0; i < allCharacters.Count; i++)
            {
                Character character = allCharacters[i];
                if (character == null || character.data == null) continue;

                if (!character.data.isKicking)
                {
                    _kickResetTimers.Remove(character);
                    continue;
                }

                // The timer runs only while the flag stays set; a cleared flag drops the entry, so
                // each kick starts from zero.
                float elapsed = (_kickResetTimers.TryGetValue(character, out float t) ? t : 0f) + Time.deltaTime;
                if (elapsed > KickAnimationDuration)
                {
                    // After one second the flag is forced off, whatever state the kick animation
                    // is in.
                    character.data.isKicking = false;
                    _kickResetTimers.Remove(character);
                }
                else _kickResetTimers[character] = elapsed;
            }
        }

        /// <summary>
        /// The chat, the inventory, a focused field — not the character's business.
        /// </summary>
        internal static bool InputBlocked()
        {
            GUIManager gui = GUIManager.instance;
            return gui != null && (gui.windowBlockingInput || gui.wheelActive);
        }

        private void TryKick()
        {
            if (!Character.localCharacterExists || InputBlocked()) return;

            Character localChar = Character.localCharacter;
            CharacterData data = localChar.data;
            
            // The conditions for a kick, checked here before the RPC is sent.
            if (!data.fullyConscious) return;
            if (FinalAscentBallBody.IsBall(localChar)) return;
            // The check stops a second RPC from being sent while the first kick is still marked as
            // running.
            if (data.isKicking) return; // "Already kicking";
            if (data.isClimbingAnything) return; // "Not allowed while climbing";
            if (!data.isGrounded) return; // "Can't kick in the air";
            if (data.currentStamina < MinStaminaToKick) return; // "Not enough stamina";

            // RpcTarget.All runs the kick on this client as well as on the others, through the
            // game's own handler.
            localChar.refs.view.RPC("RPCA_Kick", RpcTarget.All);
            _log?.LogInfo("Kick triggered.");
        }
    }
    // A second energy drink while the first is still running is a combo: thirteen seconds
    // of energy and infinite stamina, then ten seconds of building drowsiness.
    internal class EnergyDrinkComboEffect : MonoBehaviour
    {
        private const float ComboSeconds = 13f;

        private static EnergyDrinkComboEffect _instance;

        void Awake()
        {
            _instance = this;
        }

        public static void Trigger(CharacterAfflictions afflictions, Affliction incomingEnergyDrink)
        {
            // Without a live instance there is nothing to run the coroutine on, so the drink is
            // lost rather than combined.
            if (_instance == null) { Plugin.Log?.LogWarning("EnergyDrinkComboEffect not ready, combo skipped."); return; }
            FinalAscentBadgeMoves.Combo(afflictions != null ? afflictions.character : null);
            _instance.StartCoroutine(_instance.ComboRoutine(afflictions, incomingEnergyDrink));
        }

        private System.Collections.IEnumerator ComboRoutine(CharacterAfflictions afflictions, Affliction incomingEnergyDrink)
        {
            // A copy with its own duration is used so the incoming affliction stays unchanged.
            var energy = (Affliction_FasterBoi)incomingEnergyDrink.Copy();
            energy.totalTime = ComboSeconds;

            // Both additions go back through the patched AddAffliction; the flag keeps them from
            // triggering another combo, and the finally clears it even if one throws.
            EnergyDrinkComboPatch.SuppressCombo = true;
            try
            {
                afflictions.AddAffliction(energy, false);
                afflictions.AddAffliction(new Affliction_InfiniteStamina(ComboSeconds), false);
            }
            finally { EnergyDrinkComboPatch.SuppressCombo = false; }

            Plugin.Log?.LogInfo(string.Format(
                "Energy combo: {0:0}s Energy + Rainbow Stamina activated.", ComboSeconds));

            yield return new WaitForSeconds(ComboSeconds);

            // Then the crash: drowsiness builds up by a tenth each second, to a hundred per cent.
            for (int i = 0; i < 10; i++)
            {
                // The character can vanish during the waits, so each step checks again before
                // adding drowsiness.
                if (afflictions == null || afflictions.character == null) yield break;
                // Ten steps of 0.10 add up to the full 1.0.
                afflictions.AddStatus(CharacterAfflictions.STATUSTYPE.Drowsy, 0.10f,
                    false, true, true, false, false);
                yield return new WaitForSeconds(1f);
            }
            Plugin.Log?.LogInfo("Energy combo: sleep build-up finished (100).");
        }
    }
    // Catches an energy drink taken by the local character while energy is already running,
    // and turns it into the combo instead.
    [HarmonyPatch(typeof(CharacterAfflictions), nameof(CharacterAfflictions.AddAffliction),
        new Type[] { typeof(Affliction), typeof(bool) })]
    internal static class EnergyDrinkComboPatch
    {
        // Set only while the combo's own two injections run, so they are not caught again.
        internal static bool SuppressCombo;

        private static bool Prefix(CharacterAfflictions __instance, Affliction affliction, bool fromRPC)
        {
            if (Plugin.EnergyComboOn != null && !Plugin.EnergyComboOn.Value) return true;
            if (FinalAscentDailyRun.Ranked) return true;
            // RPC-driven additions are left to vanilla, so only a drink taken by this client can
            // start a combo.
            if (SuppressCombo | fromRPC || affliction == null) return true;

            // Only energy drinks combine.
            if (affliction.GetAfflictionType() != Affliction.AfflictionType.FasterBoi) return true;
            if (__instance.character == null || !__instance.character.IsLocal) return true;

            // Without energy already running, vanilla handles the drink.
            if (!__instance.HasAfflictionType(Affliction.AfflictionType.FasterBoi,
                out _))
                return true;

            EnergyDrinkComboEffect.Trigger(__instance, affliction);
            // The incoming copy is dropped; the combo adds its own.
            return false;
        }
    }
}
