/*
 * Harmony patches link a warp-zone ability to the local character's input and game systems. The
 * input postfix drives a charge cycle: a fresh secondary press starts it, releasing the button
 * calls Release, and the primary press or lost readiness cancels it. While the ability owns the
 * secondary input, the sampled button values are wiped so the game never acts on them. Other
 * patches block grabbing during a run, swap the reticle while aiming and hold off natural Drowsy
 * decay; a small record carries one named weather toggle.
 */
using HarmonyLib;
using UnityEngine;
using UnityEngine.InputSystem;

namespace TrueFinalAscent {
  [HarmonyPatch(typeof(CharacterInput), nameof(CharacterInput.Sample))]
  internal static class FinalAscentWarpZoneInput {
    /// <summary>
    /// These flags persist across frames; each swallow flag stays set while its InputAction is
    /// still physically held, so one press is never half-consumed.
    /// </summary>
    private static bool _charging, _swallowReach, _swallowClimb;
    private static void Postfix(CharacterInput __instance, bool playerMovementActive) {
      var local = Character.localCharacter;
      // Any input sample except the local character's own passes through untouched.
      if (local == null || local.input != __instance) return;
      if (_swallowClimb) {
        Climb(__instance);
        _swallowClimb = Down(CharacterInput.action_usePrimary);
      }
      if (_charging) {
        if (!FinalAscentWarpZone.Charging || !playerMovementActive || !FinalAscentWarpZone.CanHold()) {
          FinalAscentWarpZone.Cancel(playerMovementActive ? "scout no longer ready" : "input blocked");
          _charging = false;
          _swallowReach = true;
        } else if (__instance.usePrimaryWasPressed) {
          FinalAscentWarpZone.Cancel("climb key");
          _charging = false;
          _swallowReach = true;
          _swallowClimb = true;
          Climb(__instance);
        } else {
          // Read before Reach wipes it, because a release must still end the charge.
          var held = __instance.useSecondaryIsPressed;
          Reach(__instance);
          if (!held) { _charging = false; FinalAscentWarpZone.Release(); }
          return;
        }
      }
      if (_swallowReach) {
        Reach(__instance);
        _swallowReach = Down(CharacterInput.action_useSecondary);
        return;
      }
      // Without secondary input, or when OwnsReach refuses, the game keeps its normal reach.
      if (!(__instance.useSecondaryWasPressed || __instance.useSecondaryIsPressed) || !FinalAscentWarpZone.OwnsReach(local)) return;
      if (__instance.useSecondaryWasPressed && FinalAscentWarpZone.Charge()) {
        _charging = true;
        Reach(__instance);
        return;
      }
      // A held button or a failed Charge still eats the input and swallows it until release.
      Reach(__instance);
      _swallowReach = Down(CharacterInput.action_useSecondary);
    }
    /// <summary>
    /// A null action counts as released, which ends any swallow.
    /// </summary>
    private static bool Down(InputAction action) => action is not null && action.IsPressed();
    private static void Reach(CharacterInput input) { input.useSecondaryWasPressed = false; input.useSecondaryIsPressed = false; input.useSecondaryWasReleased = false; }
    private static void Climb(CharacterInput input) { input.usePrimaryWasPressed = false; input.usePrimaryIsPressed = false; input.usePrimaryWasReleased = false; }
  }

  [HarmonyPatch(typeof(CharacterGrabbing), nameof(CharacterGrabbing.CanGrab))]
  internal static class FinalAscentWarpZoneNoHand {
    /// <summary>
    /// Reads the private field "character" to learn whose grabbing this is.
    /// </summary>
    private static readonly AccessTools.FieldRef<CharacterGrabbing, Character> Owner = AccessTools.FieldRefAccess<CharacterGrabbing, Character>("character");
    private static void Postfix(CharacterGrabbing __instance, ref bool __result) {
      // Only turns an allowed grab into a denied one.
      if (__result && FinalAscentWarpZone.Active && Owner(__instance) == Character.localCharacter && FinalAscentPlace.InRun()) __result = false;
    }
  }

  [HarmonyPatch(typeof(GUIManager), nameof(GUIManager.SetReticle))]
  internal static class FinalAscentWarpZoneReticle {
    private static void Prefix(GUIManager __instance, ref GameObject activeReticle) {
      var aiming = FinalAscentWarpZone.Aiming;
      // Only the default and reach reticles are replaced; other reticles pass through.
      if (aiming == FinalAscentWarpZone.Aim.None || __instance == null || __instance.reticleShoot == null || activeReticle == null || activeReticle != __instance.reticleDefault && activeReticle != __instance.reticleReach) return;
      activeReticle = __instance.reticleShoot;
      if (__instance.reticleShootImage != null) __instance.reticleShootImage.color = aiming == FinalAscentWarpZone.Aim.Player ? FinalAscentWarpZone.Locked : __instance.reticleColorDefault;
    }
  }

  [HarmonyPatch(typeof(CharacterAfflictions), nameof(CharacterAfflictions.SubtractStatus))]
  internal static class FinalAscentWarpZoneDrowsy {
    /// <summary>
    /// Returning false skips the original call, so natural Drowsy decay on the local character is
    /// dropped while the zone is active and DozeKeeps is set.
    /// </summary>
    private static bool Prefix(CharacterAfflictions __instance, CharacterAfflictions.STATUSTYPE statusType, bool decreasedNaturally)
      => statusType != CharacterAfflictions.STATUSTYPE.Drowsy || !decreasedNaturally || !FinalAscentWarpZone.Active || !FinalAscentWarpZone.DozeKeeps || __instance == null || __instance.character == null || !__instance.character.IsLocal;
  }

  /// <summary>
  /// Pairs a key and label with a callback that turns one effect on or off.
  /// </summary>
  internal sealed class WeatherEffect {
    internal string Key;
    internal string Label;
    internal System.Action<bool> Set;
  }
}
