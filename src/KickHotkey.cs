using System.Collections.Generic;
using BepInEx.Logging;
using ExitGames.Client.Photon;
using HarmonyLib;
using Peak.Afflictions;
using Photon.Pun;
using Photon.Realtime;
using UnityEngine;
using UnityEngine.InputSystem;

namespace TrueFinalAscent
{
    // Adds a keyboard shortcut for the kick. It sends the same "RPCA_Kick" RPC the game uses.
    // Before sending, it checks locally that the player is conscious, not curled up, not
    // already kicking, not climbing, grounded and has enough stamina.
    //
    // The host shares its on/off setting through a room property, and every client obeys it.
    // Before any room state arrives, and outside a room, the local setting alone decides.
    public class KickHotkey : MonoBehaviour
    {
        private ManualLogSource _log;

        /// <summary>
        /// Holds each character's accumulated time with isKicking set. An entry is dropped as soon
        /// as the flag is off.
        /// </summary>
        private readonly Dictionary<Character, float> _kickResetTimers = new Dictionary<Character, float>();

        private const float KickAnimationDuration = 1f;

        // Room property that carries the host's setting.
        internal const string RoomKey = "TFAkick";

        // Last time the setting was pushed to the room; pushes are at most every two seconds.
        private static float _sharedAt = -10f;

        // Below this amount of stamina, no kick is sent.
        private const float MinStaminaToKick = 0.005f;

        private void Awake()
        {
            _log = Plugin.Log;
        }

        private void Update()
        {
            // Runs first, so a stuck kick flag is cleared even while the hotkey is off.
            ResetStuckKickFlags();

            // A missing config entry counts as on.
            bool own = Plugin.KickHotkeyOn == null || Plugin.KickHotkeyOn.Value;
            // Sharing runs before the own check, so a host that switched the hotkey off still
            // pushes false to the room.
            ShareSetting(own);
            if (!own || !HostAllows())
            {
                return;
            }

            // Read every frame, so a changed key binding applies without a restart.
            Key key = Plugin.KickKey != null ? Plugin.KickKey.Value : Key.F;

            // The F key is left to FinalAscentDarkSky while it wants it.
            if (key == Key.F && FinalAscentDarkSky.Wanted)
            {
                return;
            }

            // Key.None disables the hotkey. Keyboard.current is null when no keyboard is present.
            if (key != Key.None && Keyboard.current != null && Keyboard.current[key].wasPressedThisFrame)
            {
                TryKick();
            }
        }

        // Host only. The setting is pushed when it differs from the room's value, at most
        // every two seconds.
        private static void ShareSetting(bool own)
        {
            if (!PhotonNetwork.InRoom || !PhotonNetwork.IsMasterClient || PhotonNetwork.CurrentRoom == null ||
                PhotonNetwork.CurrentRoom.CustomProperties == null)
            {
                return;
            }

            // When the room already holds the same value, nothing is sent.
            if (PhotonNetwork.CurrentRoom.CustomProperties.TryGetValue(RoomKey, out var shared) &&
                shared is bool current && current == own)
            {
                return;
            }

            // The room value changes only once the server echoes the update. Without this gap, the
            // mismatch above would resend on every frame in the meantime.
            if (Time.unscaledTime < _sharedAt + 2f)
            {
                return;
            }

            _sharedAt = Time.unscaledTime;
            PhotonNetwork.CurrentRoom.SetCustomProperties(new Hashtable { [RoomKey] = own });
        }

        // Allowed unless the room holds a boolean false under RoomKey.
        private static bool HostAllows()
        {
            // The kick is allowed outside a room, before the key arrives, or when the value is not
            // a boolean.
            return !PhotonNetwork.InRoom || PhotonNetwork.CurrentRoom == null ||
                   PhotonNetwork.CurrentRoom.CustomProperties == null ||
                   !PhotonNetwork.CurrentRoom.CustomProperties.TryGetValue(RoomKey, out object v) ||
                   !(v is bool) || (bool)v;
        }

        // Clears isKicking on any character that has held it longer than the kick animation.
        private void ResetStuckKickFlags()
        {
            List<Character> bodies = PlayerHandler.GetAllPlayerCharacters();
            for (int i = 0; i < bodies.Count; i++)
            {
                Character character = bodies[i];
                if (character == null || character.data == null)
                {
                    continue;
                }

                if (!character.data.isKicking)
                {
                    _kickResetTimers.Remove(character);
                    continue;
                }

                // Time starts from zero on the first frame the flag is seen. Example: at 60 fps
                // the flag is cleared after just over one second, which is about 61 frames.
                float elapsed = (_kickResetTimers.TryGetValue(character, out float t) ? t : 0f) + Time.deltaTime;
                if (elapsed > KickAnimationDuration)
                {
                    character.data.isKicking = false;
                    _kickResetTimers.Remove(character);
                }
                else
                {
                    _kickResetTimers[character] = elapsed;
                }
            }
        }

        // Whether a window or the wheel is currently taking input.
        internal static bool InputBlocked()
        {
            GUIManager gm = GUIManager.instance;
            return gm != null && (gm.windowBlockingInput || gm.wheelActive);
        }

        private void TryKick()
        {
            // All of these checks are local only.
            if (!Character.localCharacterExists || InputBlocked())
            {
                return;
            }

            Character me = Character.localCharacter;
            CharacterData d = me.data;
            if (!d.fullyConscious)
            {
                return;
            }

            // A curled-up body does not kick.
            if (FinalAscentBallBody.IsBall(me))
            {
                return;
            }

            if (d.isKicking)
            {
                return;
            }

            if (d.isClimbingAnything)
            {
                return;
            }

            if (!d.isGrounded)
            {
                return;
            }

            if (d.currentStamina < MinStaminaToKick)
            {
                return;
            }

            // RpcTarget.All includes the sender, so the local client runs the kick through the
            // same RPC as everyone else.
            me.refs.view.RPC("RPCA_Kick", RpcTarget.All);
            _log?.LogInfo("Kick triggered.");
        }
    }
}
