using HarmonyLib;
using UnityEngine;


namespace TrueFinalAscent
{
    // Gravity follows the size: stronger on a grown body, much weaker on a shrunk one, and turned upward while the shrunk body flutters.
    [HarmonyPatch(typeof(CharacterMovement), "GetGravityForce")]
    internal static class FinalAscentMiniGravity
    {
        internal const float FallSpeed = 0.15f;

        internal const float Fall = 0.06f;          // the shrunk body's own gravity-force factor
        internal const float MaxFall = 6f;

        // Worked out once from the movement's drag and maximum gravity: the shrunk body's fall speed limit.
        internal static float Cap(CharacterMovement m)
        {
            // The cap is cached after the first real calculation. With no movement before that, 3
            // is returned without caching.
            if (_cap > 0f || m == null) return _cap > 0f ? _cap : 3f;
            // This turns the per-step velocity kept by drag into a per-second damping rate, and
            // the maximum gravity divided by that rate is the terminal speed.
            float airControl = (1f - m.drag) / Time.fixedDeltaTime;
            float normal = Mathf.Abs(m.maxGravity) / Mathf.Max(airControl, 0.5f);

            // For example, a normal terminal speed of 30 m/s gives 30 × 0.15 × 1.1 = 4.95 m/s,
            // which is then held between 0.4 and 6.
            _cap = Mathf.Clamp(normal * FallSpeed * 1.1f, 0.4f, MaxFall);
            Plugin.Log.LogInfo($"[FinalAscent] Mini: fall cap {_cap:0.0} m/s (normal size falls up to {normal:0.0} m/s).");
            return _cap;
        }

        private static void Postfix(CharacterMovement __instance, ref Vector3 __result)
        {
            if (!FinalAscentSizeBody.Any) return;
            Character who = __instance.GetComponent<Character>();

            // Grown, the pull is one and a half times as strong.
            float grown = FinalAscentSizeBody.Grown(who);
            if (grown > 0f)
            {
                __result *= Mathf.Lerp(1f, 1.5f, grown);
                return;
            }

            float down = FinalAscentSizeBody.Shrunk(who);
            if (down > 0f)
            {
                // A hooked body keeps more of its gravity than a free one.
                float f = FinalAscentSizeBody.Hooked(who) ? 0.3f : Fall;
                __result *= Mathf.Lerp(1f, f, down);

                // Fluttering turns the pull upward: the local body reads its own lift, a remote one whether it is shown flapping.
                float lift = who == Character.localCharacter ? FinalAscentSizeFlutter.Lift
                    : (FinalAscentFlutterShow.Flapping(who) ? 1f : 0f);
                // At full lift the already reduced pull is reversed to 22% of its strength
                // pointing upward.
                if (lift > 0f) __result = Vector3.Lerp(__result, -__result * 0.22f, lift);
            }
        }

        private static float _cap = -1f;
    }

    // Air drag on a shrunk, airborne body: the vertical velocity of each limb is damped more, so it drifts down slowly.
    // Not in water, on the ground, while climbing, hooked or under antigravity.
    [HarmonyPatch(typeof(Bodypart), "Drag")]
    internal static class FinalAscentMiniAir
    {
        // How much of the drag's loss remains at full shrink.
        internal const float Relief = 0.4f;

        private static readonly AccessTools.FieldRef<Bodypart, Character> Who =
            AccessTools.FieldRefAccess<Bodypart, Character>("character");

        private static void Postfix(Bodypart __instance, float drag, bool ignoreRagdoll)
        {
            if (!FinalAscentSizeBody.Any) return;
            Character who = Who(__instance);
            // A body inside the flood is left to the normal drag.
            if (who == null || FinalAscentFlood.Covers(who.Center)) return;

            float down = FinalAscentSizeBody.Shrunk(who);
            if (down <= 0f || who.data.isGrounded || who.data.isClimbing
                || who.data.isRopeClimbing || who.data.isVineClimbing || FinalAscentSizeBody.Hooked(who)
                || FinalAscentAntigrav.Pull() > 0.01f) return;

            // The drag the call actually applied to the limb.
            float orDrag = ignoreRagdoll ? drag : Mathf.Lerp(1f, drag, who.data.currentRagdollControll);
            Rigidbody rig = __instance.Rig;
            // Very small drags are skipped so the division does not blow up, and a drag of 1 has
            // no loss to relieve.
            if (orDrag <= 0.05f || orDrag >= 0.9999f || rig == null || rig.isKinematic) return;

            // For example, a drag of 0.9 at full shrink loses 0.1 × 0.4 = 0.04, giving 0.96. The
            // velocity, already multiplied by 0.9, is then scaled by 0.96 / 0.9.
            float toDrag = 1f - (1f - orDrag) * Mathf.Lerp(1f, Relief, down);

            // Only the vertical velocity: sideways is left as it was.
            Vector3 v = rig.linearVelocity; v.y *= toDrag / orDrag; rig.linearVelocity = v;
        }
    }

    // The jump: the movement's balloon jump multiplier is scaled after CharacterBalloons sets it, so the grown and the shrunk
    // body each jump to a computed height.
    [HarmonyPatch(typeof(CharacterBalloons), "FixedUpdate")]
    internal static class FinalAscentMiniJump
    {
        // The title's tag (Plugin): it opens every line the mod logs.
        private const string Tag = "[FinalAscent]";

        private const float Higher = 3.5f;    // the shrunk body's jump, as a multiple of the normal jump's height

        /// <summary>
        /// The jump force that lifts a normal body height times the normal jump's height, under
        /// normal gravity and drag; solved by bisection over 0.1..10 like Leap and Hop.
        /// </summary>
        internal static float ForHeight(CharacterMovement m, float height)
        {
            float normal = Apex(m, 1f, 1f, 1f);
            if (normal <= 0.001f) return 1f;
            float low = 0.1f, high = 10f;
            for (int i = 0; i < 40; i++)
            {
                float mid = (low + high) * 0.5f;
                if (Apex(m, mid, 1f, 1f) < normal * height) low = mid; else high = mid;
            }
            return (low + high) * 0.5f;
        }

        private static void Postfix(CharacterBalloons __instance)
        {
            if (!FinalAscentSizeBody.Any) return;
            Character who = __instance.GetComponent<Character>();
            if (who.refs.movement == null) return;

            float grown = FinalAscentSizeBody.Grown(who);
            if (grown > 0f)
            {
                // The multiplier is scaled after the original FixedUpdate has set it.
                who.refs.movement.balloonJumpMultiplier *= Mathf.Lerp(1f, Leap(who.refs.movement), grown);
                return;
            }

            float down = FinalAscentSizeBody.Shrunk(who);
            if (down > 0f)
            {
                who.refs.movement.balloonJumpMultiplier *= Mathf.Lerp(1f, Hop(who.refs.movement), down);
            }
        }

        // The grown body's jump force: twice the normal jump's height under one and a half times the gravity.
        // Solved against the curve the game will actually run.
        private static float Leap(CharacterMovement m)
        {
            // The result is solved once and cached, using the first movement seen; later movements
            // reuse it.
            if (_leap > 0f) return _leap;

            float normal = Apex(m, 1f, 1f, 1f);
            if (normal <= 0.001f) { _leap = 1f; return _leap; }

            // This is a bisection, with 40 halvings of 0.1..10. It assumes a higher force always
            // gives a higher apex. A target outside the range settles at an end.
            float low = 0.1f, high = 10f;
            for (int i = 0; i < 40; i++)
            {
                float mid = (low + high) * 0.5f;
                // The target is twice the normal apex, with gravity at 1.5 times normal.
                if (Apex(m, mid, 1.5f, 1f) < normal * 2f) low = mid; else high = mid;
            }
            _leap = (low + high) * 0.5f;
            Plugin.Log.LogInfo($"{Tag} Giant jump: jump force x{_leap:0.00} - normal {normal:0.00} m high, "
                + $"mega {Apex(m, _leap, 1.5f, 1f):0.00} m (computed).");
            return _leap;
        }

        // The shrunk body's jump force: Higher times the normal jump's height under the shrunk body's gravity and air drag.
        private static float Hop(CharacterMovement m)
        {
            if (_hop > 0f) return _hop;

            float normal = Apex(m, 1f, 1f, 1f);
            if (normal <= 0.001f) { _hop = 1f; return _hop; }

            float low = 0.1f, high = 10f;
            for (int i = 0; i < 40; i++)
            {
                float mid = (low + high) * 0.5f;
                // The target is 3.5 times the normal apex, under the shrunk gravity and the
                // reduced drag loss.
                if (Apex(m, mid, FinalAscentMiniGravity.Fall, FinalAscentMiniAir.Relief) < normal * Higher) low = mid; else high = mid;
            }
            _hop = (low + high) * 0.5f;
            Plugin.Log.LogInfo($"{Tag} Moon jump: jump force x{_hop:0.00} - normal {normal:0.00} m high, "
                + $"mini {Apex(m, _hop, FinalAscentMiniGravity.Fall, FinalAscentMiniAir.Relief):0.00} m (computed).");
            return _hop;
        }

        // The height of a jump, simulated with the game's own fixed step, drag and jump gravity curve.
        private static float Apex(CharacterMovement m, float jump, float fall, float air)
        {
            // Relief scales only the drag's loss, in the same way FinalAscentMiniAir does: a drag
            // of 0.9 with air 0.4 becomes 0.96.
            float drag = 1f - (1f - m.drag) * air;
            float dt = Time.fixedDeltaTime;
            float up = 0f, apex = 0f, held = 0f;
            // This is capped at 3000 steps, so a jump that never stops rising still returns.
            for (int i = 0; i < 3000; i++)
            {
                float curve = m.jumpGravityCurve != null ? m.jumpGravityCurve.Evaluate(held * m.gravityCurveSpeed) : 1f;
                float g = Mathf.Lerp(m.jumpGravity, m.maxGravity, curve) * fall;
                // The jump impulse is added on the first step only.
                if (i == 0) g += m.jumpImpulse * jump;
                up = up * drag + g * dt; apex += up * dt; held += dt;
                // The simulation stops at the first step with no upward speed left, which is the
                // top of the jump.
                if (i > 0 && up <= 0f) break;
            }
            return apex;
        }
        private static float _hop = -1f, _leap = -1f;
    }

    // Fall damage: none for a mini, nor for any body below normal size.
    [HarmonyPatch(typeof(CharacterMovement), "CheckFallDamage")]
    internal static class FinalAscentMiniLanding
    {
        internal static bool Immune(Character who)
        {
            // Any body below normal size is immune, not only a mini.
            return FinalAscentSize.Mini(who)
                || (FinalAscentSizeBody.Any && FinalAscentSizeBody.FactorOf(who) < 1f);
        }

        private static bool Prefix(CharacterMovement __instance)
        {
            return !Immune(__instance.GetComponent<Character>());
        }
    }

    // And the same for the fall damage of a slide.
    [HarmonyPatch(typeof(CharacterClimbing), "CheckFallDamage")]
    internal static class FinalAscentMiniSlideDamage
    {
        private static bool Prefix(CharacterClimbing __instance)
        {
            return !FinalAscentMiniLanding.Immune(__instance.GetComponent<Character>());
        }
    }
}
