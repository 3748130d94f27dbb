using HarmonyLib;
using UnityEngine;


namespace TrueFinalAscent
{
    // The run: the movement force is scaled by the character's size - doubled when grown, slowed when shrunk, with more steering in
    // the air and a boost after a long sprint.
    [HarmonyPatch(typeof(CharacterMovement), "GetMovementForce")]
    internal static class FinalAscentMiniSpeed
    {
        internal const float Slow = 0.3f;       // the shrunk body's movement force
        internal const float AirSteer = 1.5f;   // the shrunk body's extra force while airborne

        private static void Postfix(CharacterMovement __instance, ref float __result)
        {
            if (!FinalAscentSizeBody.Any) return;
            Character who = __instance.GetComponent<Character>();

            // Grown, the run is twice as fast.
            float grown = FinalAscentSizeBody.Grown(who);
            if (grown > 0f)
            {
                // For example, half grown (0.5) runs at 1.5 times the force.
                __result *= Mathf.Lerp(1f, 2f, grown);
                return;
            }

            float down = FinalAscentSizeBody.Shrunk(who);
            if (down <= 0f) return;
            // At full shrink the force is 0.3 times normal. With the sprint boost at 1.5 it
            // becomes 0.45.
            __result *= Mathf.Lerp(1f, Slow, down) * FinalAscentMiniRush.Factor(who, down);   // plus the boost after a long sprint
            if (Airborne(who))
            {
                // This stacks on the line above: at full shrink and airborne without a boost, the
                // force is 0.3 × 1.5 = 0.45 of normal.
                __result *= Mathf.Lerp(1f, AirSteer, down);
            }
        }

        // Neither on the ground nor climbing a wall, rope or vine.
        internal static bool Airborne(Character who)
        {
            return !who.data.isGrounded
                && !who.data.isClimbing && !who.data.isRopeClimbing && !who.data.isVineClimbing;
        }
    }

    // Sprinting long enough gives the local shrunk body a speed boost, which ends once it stands still on the ground for a moment.
    // Timed on the physics ticks.
    internal static class FinalAscentMiniRush
    {
        internal const float After = 2f;        // the seconds of sprinting it takes
        internal const float Boost = 1.5f;      // the boost at full shrink
        private const float StopSpeed = 0.15f;  // below this horizontal speed the body counts as standing
        private const float StopSeconds = 0.2f;

        private static float _sprinting, _still;
        private static bool _on;
        private static float _stepAt = -1f;

        internal static float Factor(Character who, float shrunk)
        {
            // The rush state is static and shared, so only the local character is ever timed;
            // remote bodies always get 1.
            if (who == null || !who.IsLocal || who.data == null) return 1f;
            Step(who);
            if (!_on) return 1f;
            return Mathf.Lerp(1f, Boost, shrunk);
        }

        private static void Step(Character who)
        {
            float now = Time.fixedTime;
            // Factor can be called several times in one physics tick. A repeated fixedTime is
            // skipped, so each tick is counted once.
            if (now == _stepAt) return;
            float dt = now - _stepAt;
            _stepAt = now;
            // A gap of more than half a second, or time running backwards, resets the rush. The
            // first call after start also resets it, because _stepAt begins at -1.
            if (dt > 0.5f || dt < 0f) { End(); return; }

            CharacterData data = who.data;
            if (data.dead || data.fullyPassedOut || data.isClimbing || data.isRopeClimbing || data.isVineClimbing) { End(); return; }

            Vector3 v = data.avarageVelocity;
            float speed = new Vector2(v.x, v.z).magnitude;
            if (!_on)
            {
                // Sprinting only counts while the body is actually moving.
                _sprinting = data.isSprinting && speed > StopSpeed ? _sprinting + dt : 0f;
                // For example, at a 0.02 s step, 100 moving sprint ticks switch the boost on.
                if (_sprinting >= After) { _on = true; _still = 0f; }
            }
            else
            {
                // On the ground with the stick let go, or barely moving, for long enough ends the boost.
                _still = data.isGrounded && (who.input == null || who.input.movementInput.sqrMagnitude < 0.01f || speed < StopSpeed)
                    ? _still + dt : 0f;
                // Standing still for 0.2 s, which is 10 ticks at 0.02 s, ends the boost and
                // restarts the sprint count.
                if (_still >= StopSeconds) End();
            }
        }

        private static void End()
        {
            _on = false;
            _sprinting = 0f;
            _still = 0f;
        }
    }

    // Turning in the air: the shrunk body's air turn speed is raised for the call and restored by the finalizer.
    [HarmonyPatch(typeof(Character), "CalculateWorldMovementDir")]
    internal static class FinalAscentMiniAirTurn
    {
        private const float Faster = 2f;

        private static void Prefix(Character __instance)
        {
            if (!FinalAscentSizeBody.Any || __instance.refs == null || __instance.refs.movement == null) return;
            float down = FinalAscentSizeBody.Shrunk(__instance);
            if (down <= 0f) return;
            CharacterMovement movement = __instance.refs.movement;
            // The lerp starts from the kept value rather than the live field, so repeated calls do
            // not raise an already raised speed.
            float[] keep = FinalAscentSizeKeep<CharacterMovement>.Of(movement, m => new[] { m.airMovementTurnSpeed });
            // For example, an air turn of 2 and a ground turn of 5 at full shrink give 10.
            movement.airMovementTurnSpeed = Mathf.Lerp(keep[0], Mathf.Max(keep[0], movement.movementTurnSpeed) * Faster, down);
        }

        private static System.Exception Finalizer(Character __instance, System.Exception __exception)
        {
            float[] lift;
            if (__instance.refs != null && __instance.refs.movement != null
                && FinalAscentSizeKeep<CharacterMovement>.Known(__instance.refs.movement, out lift))
            {
                __instance.refs.movement.airMovementTurnSpeed = lift[0];
            }
            // The restore runs even when the original method throws, and the exception is passed
            // on unchanged.
            return __exception;
        }
    }
}
