using System;
using System.Collections.Generic;
using System.IO;
using HarmonyLib;
using UnityEngine;

namespace TrueFinalAscent
{
    // Own ragdoll only. While a chain climb is active, the local character's ragdoll bodies get at
    // least the solver iterations below; their own values are saved and put back when it ends.
    [HarmonyPatch(typeof(CharacterMovement), "FixedUpdate")]
    internal static class FinalAscentSolverBoost
    {
        private const string Tag = "[FinalAscent]";
        internal const int Positions = 16;
        internal const int Velocities = 4;
        // With diagnostics on, this file in the plugin folder switches the boost off, and removing
        // it switches it back on. Re-read at most every two seconds.
        internal const string OffFile = "solver-off.txt";
        private static Character _who;
        private static bool _failed;
        private static bool _switchedOff;

        internal static void Recheck() => _switchCheckAt = -10f;
        private struct Saved
        {
            internal Rigidbody Rig;
            internal int Positions;
            internal int Velocities;
        }

        private static readonly List<Saved> Boosted = new List<Saved>();
        internal static bool On => _who != null && Boosted.Count > 0;

        /// <summary>
        /// Runs after every CharacterMovement.FixedUpdate but acts only for the local character.
        /// Once _failed is set, the boost stays off for the rest of the session.
        /// </summary>
        private static void Postfix(Character ___character)
        {
            if (_failed || ___character == null || !___character.IsLocal) return;
            try
            {
                bool want = FinalAscent.Active && FinalAscentChain.Active
                    && !FinalAscentBuilder.Building && !SwitchedOff();
                // Raising only when _who differs means the bodies are touched once per character,
                // not every tick. A new local character first has the previous one's bodies put
                // back.
                if (want && _who != ___character) { Restore(); Raise(___character); }
                else if (!want && _who != null) Restore();
            }
            catch (Exception e)
            {
                // Restore's own failure is swallowed so that _failed is still set and the first
                // exception is the one logged.
                try { Restore(); } catch (Exception) { }
                _failed = true;
                Plugin.Log.LogWarning($"{Tag} Solver boost off for this session: {e.GetType().Name}: {e.Message}");
            }
        }

        private static void Raise(Character me)
        {
            List<Bodypart> parts = me.refs?.ragdoll?.partList;
            if (parts == null) return;
            // -1 stays in the log when no ragdoll body had a rigidbody.
            int wasPos = -1, wasVel = -1;
            foreach (Bodypart p in parts)
            {
                Rigidbody rig = p != null ? p.Rig : null;
                if (rig == null) continue;
                // The values are saved before they are raised, so Restore puts back each body's
                // own setting rather than the boost.
                Boosted.Add(new Saved
                {
                    Rig = rig, Positions = rig.solverIterations, Velocities = rig.solverVelocityIterations
                });
                wasPos = Math.Max(wasPos, rig.solverIterations);
                wasVel = Math.Max(wasVel, rig.solverVelocityIterations);
                // Max never lowers a body that already runs more iterations than the boost. With 6
                // position iterations it becomes 16; with 20 it stays 20.
                rig.solverIterations = Math.Max(rig.solverIterations, Positions);
                rig.solverVelocityIterations = Math.Max(rig.solverVelocityIterations, Velocities);
            }
            _who = me;
            Plugin.Log.LogInfo($"{Tag} Solver boost on: {Boosted.Count} own ragdoll bodies to at least {Positions}/{Velocities} "
                + $"iterations (were up to {wasPos}/{wasVel}; scene default {Physics.defaultSolverIterations}/"
                + $"{Physics.defaultSolverVelocityIterations}).");
        }

        private static void Restore()
        {
            int put = 0;
            foreach (Saved s in Boosted)
            {
                // A destroyed rigidbody compares equal to null in Unity and is skipped. Only live
                // bodies count in the log.
                if (s.Rig == null) continue;
                s.Rig.solverIterations = s.Positions;
                s.Rig.solverVelocityIterations = s.Velocities;
                put++;
            }
            if (Boosted.Count > 0)
                Plugin.Log.LogInfo($"{Tag} Solver boost off: {put} own ragdoll bodies back to their iterations.");
            // Clearing _who lets the next tick with the boost wanted raise the bodies again.
            Boosted.Clear();
            _who = null;
        }

        /// <summary>
        /// -10 makes the first call read the file at once, whatever the game clock shows.
        /// </summary>
        private static float _switchCheckAt = -10f;

        private static bool SwitchedOff()
        {
            if (!Plugin.Diagnosing) return false;
            float now = Time.unscaledTime;
            // Unscaled time keeps the two-second throttle running while the game is paused or
            // slowed. Between reads the last answer is reused.
            if (now - _switchCheckAt < 2f) return _switchedOff;
            _switchCheckAt = now;
            bool off;
            try
            {
                string dir = FinalAscentStore.Folder;
                off = dir != null && File.Exists(Path.Combine(dir, OffFile));
            }
            catch (Exception) { off = false; }
            if (off != _switchedOff)
            {
                _switchedOff = off;
                Plugin.Log.LogInfo($"{Tag} Solver boost A/B: {(off ? "OFF" : "ON")} ({OffFile} {(off ? "present" : "gone")}).");
            }
            return off;
        }

        /// <summary>
        /// False whenever diagnostics are off, even if the last read found the file.
        /// </summary>
        internal static bool SwitchedOffNow => _switchedOff && Plugin.Diagnosing;
    }

    // Own ragdoll only, and only while grounded and in control. Off a chain, a still body is held
    // at its anchor through velocity, and sideways slide while walking is damped. On a chain, only
    // the low-passed mean drift is moved back by shifting the whole body.
    [HarmonyPatch(typeof(CharacterMovement), "FixedUpdate")]
    internal static class FinalAscentStandHold
    {
        /// <summary>
        /// The classic strength ramps with distance from the world origin. 4000 gives 0, 10000
        /// gives 0.5, and 16000 and beyond give 1.
        /// </summary>
        private const float From = 4000f;
        private const float Full = 16000f;
        /// <summary>
        /// The band ramps on the absolute value of FinalAscentClimbHold.Largest. 2048 gives 0, 3072
        /// gives 0.5, and 4096 gives 1.
        /// </summary>
        internal const float BandFrom = 2048f;
        internal const float BandFull = 4096f;
        // A character that just took a deliberate force arrives drifting on purpose - hold off
        // for half a second.
        private const float PushQuiet = 0.5f;
        internal static float SincePush => Time.fixedTime - _pushedAt;
        /// <summary>
        /// -10 leaves no quiet window at startup.
        /// </summary>
        private static float _pushedAt = -10f;
        // Off a chain, faster than this (or farther than Snap from the anchor) re-anchors.
        private const float Moving = 0.8f;
        private const float Snap = 0.5f;
        /// <summary>
        /// Off a chain the added velocity is (ClampMagnitude(-off*6, 0.4) - v*0.35) * strength.
        /// With an offset of 5 cm and v = 0 that is 0.3 m/s back; with 10 cm the 0.6 is clamped to
        /// 0.4.
        /// </summary>
        private const float Gain = 6f;
        private const float MostPull = 0.4f;
        private const float Damp = 0.35f;
        // While walking, sideways drift above this is left alone; below it, it is damped.
        private const float SideCreep = 0.6f;
        private const float SideDamp = 0.35f;
        // Ground whose normal points at least this far up counts as flat.
        private const float Flat = 0.8f;

        private static bool _held;
        private static Vector3 _anchor;
        internal static int Holds;
        internal static int PushSkips;

        // On a chain, the hold only anchors below this speed.
        private const float Settle = 0.15f;
        private static bool _toldBuilder;

        // On a chain: two cascaded 0.5 s low-pass stages of the horizontal position; outside a
        // 2 cm band (released below 5 mm) the body is shifted back to the anchor, at most 5 cm/s.
        // This touches no rig velocity.
        internal const float DriftTau = 0.5f;
        internal const float BandOn = 0.02f;
        internal const float BandOff = 0.005f;
        internal const float DriftRate = 1.5f;
        internal const float DriftCap = 0.05f;

        /// <summary>
        /// A is the first low-pass stage and B the second, which is cascaded on A. Both hold y = 0.
        /// </summary>
        internal struct DriftState
        {
            internal Vector3 A,B;
            internal bool Active;
            internal static DriftState At(Vector3 at)
            {
                at.y = 0f;
                return new DriftState{ A=at, B=at, Active=false };
            }
        }
        private static DriftState _drift;
        internal static int InBand;

        // With diagnostics on, standhold-off.txt in the plugin folder switches the hold off on a
        // chain, and deleting it switches it back.
        internal const string OffFile = "standhold-off.txt";
        private static bool _switchedOff;

        internal static void Recheck() => _switchCheckAt = -10f;

        /// <summary>
        /// Each gate code indexes GateNames. Codes 1 to 7 come from WhyNot, so the two lists must
        /// stay in the same order.
        /// </summary>
        internal const int GateOff = 0;
        internal const int GateMoving = 8;
        internal const int GatePushed = 9;
        internal const int GateWalking = 10;
        internal const int GateSettling = 11;
        internal const int GateHeld = 12;
        internal const int GateSwitchedOff = 13;
        internal const int GateInBand = 14;
        internal static readonly string[] GateNames =
        {
            "off","air","climbing","unconscious","carried","warping","ragdoll",
            "steep","moving-ground","pushed","walking","settling","held","switched-off","in-band"
        };

        private static void Postfix(Character ___character)
        {
            Character me = ___character;
            if (me == null || !me.IsLocal) return;
            float strength = Strength(me);
            // The off-file is only looked at while a hold would act on a chain.
            if (strength > 0f && FinalAscentChain.Active && SwitchedOff())
            {
                _held = false; FinalAscentJitterProbe.Gate(GateSwitchedOff, null); return;
            }
            if (strength <= 0f) { _held = false; FinalAscentJitterProbe.Gate(GateOff, null); return; }
            if (!Controlled(me)) { _held = false;
                // The reason for the refusal is worked out only while the probe is live.
                if (FinalAscentJitterProbe.Live) FinalAscentJitterProbe.Gate(WhyNot(me), null); return; }
            bool chain = FinalAscentChain.Active;
            if (chain && !_toldBuilder)
            {
                _toldBuilder = true;
                Plugin.Log.LogInfo($"[FinalAscent] Stand hold on a Builder chain: anchor only below {Settle:F2} m/s (classic "
                    + $"{Moving:F2}), no sideways damping while walking; only the low-passed mean drift ({DriftTau:F1} s twice) is "
                    + $"moved back, outside a {BandOn*100f:F0} cm dead band, at most {DriftCap*100f:F0} cm/s, by shifting the whole "
                    + $"body without touching velocities - the standing sway stays free.");
            }
            Bodypart hip = null;
            me.refs.ragdoll.partDict?.TryGetValue(BodypartType.Hip, out hip);
            // Dropping _held makes the next usable frame re-anchor instead of pulling toward a
            // stale anchor.
            if (hip == null || hip.Rig == null) { _held = false; return; }
            Vector3 at = hip.Rig.position;
            // A ground that moves would drag a held body along: one raycast down the terrain mask
            // finds a non-kinematic rigidbody under the hips.
            string onGround;
            if (OnMovingGround(at, out onGround))
            {
                _held = false; FinalAscentJitterProbe.Gate(GateMoving, onGround); return;
            }
            // A deliberate force within the last half-second: hold off.
            if (Time.fixedTime - _pushedAt < PushQuiet)
            {
                _held = false; PushSkips++; FinalAscentJitterProbe.Gate(GatePushed, null); return;
            }
            Vector2 input = me.input.movementInput;
            // 0.01 on sqrMagnitude is an input length of 0.1.
            if (input.sqrMagnitude >= 0.01f || me.data.isSprinting)
            {
                _held = false; FinalAscentJitterProbe.Gate(GateWalking, null);
                // On a chain, walking gets no sideways damping at all.
                if (!chain) Walk(me, hip, input, strength);
                return;
            }
            Vector3 v = hip.Rig.linearVelocity;
            v.y = 0f;
            Vector3 off = at - _anchor;
            off.y = 0f;
            // The first held frame, a moving body, or a jump of more than 0.5 m only sets the
            // anchor and pushes nothing. On a chain the speed limit is Settle, 0.15 m/s, instead
            // of 0.8 m/s.
            if (!_held || v.magnitude > (chain ? Settle : Moving) || off.magnitude > Snap)
            {
                _held = true;
                _anchor = at;
                // Resetting both filter stages to the anchor starts the filtered offset at zero.
                _drift = DriftState.At(at);
                FinalAscentJitterProbe.Gate(GateSettling, null);
                return;
            }
            if (chain)
            {
                Vector3 nudge = Nudge(ref _drift, at, _anchor, strength, Time.fixedDeltaTime);
                if (nudge == Vector3.zero) { InBand++; FinalAscentJitterProbe.Gate(GateInBand, null); return; }
                // This shifts positions only. Rig velocities stay untouched.
                me.refs.ragdoll.MoveAllRigsInDirection(nudge);
                Holds++;
                FinalAscentJitterProbe.Gate(GateHeld, null);
                // The probe gets the shift as an equivalent speed, the distance divided by the
                // fixed step.
                FinalAscentJitterProbe.Kick(me, nudge.magnitude / Time.fixedDeltaTime);
                return;
            }
            Vector3 add = (Vector3.ClampMagnitude(-off * Gain, MostPull) - v * Damp) * strength;
            foreach (Bodypart part in me.refs.ragdoll.partList)
            {
                // Kinematic bodies are driven elsewhere, so velocity is added only to simulated
                // ones.
                if (part == null || part.Rig == null || part.Rig.isKinematic) continue;
                part.Rig.linearVelocity += add;
            }
            Holds++;
            FinalAscentJitterProbe.Gate(GateHeld, null);
            FinalAscentJitterProbe.Kick(me, add.magnitude);
        }

        // The band-hold displacement for one frame. The drift state is horizontal only; a
        // vertical body position never enters or moves it.
        internal static Vector3 Nudge(ref DriftState state, Vector3 at, Vector3 anchor, float strength, float dt)
        {
            at.y = 0f;
            anchor.y = 0f;
            // At 60 Hz, alpha is (1/60)/0.5, about 0.033 per stage. Clamp01 keeps a long step from
            // overshooting the input.
            float alpha = Mathf.Clamp01(dt / DriftTau);
            state.A += (at - state.A) * alpha;
            state.B += (state.A - state.B) * alpha;
            Vector3 offset = state.B - anchor;
            float distance = offset.magnitude;
            // Hysteresis: correction starts at 2 cm of filtered offset and stops only below 5 mm,
            // so the body does not flicker at the edge.
            if (!state.Active && distance >= BandOn) state.Active = true;
            else if (state.Active && distance < BandOff) state.Active = false;
            // The distance check guards the division below.
            if (!state.Active || distance <= 0f) return Vector3.zero;
            // The correction speed is min(distance*1.5, 0.05) m/s toward the anchor. At 2 cm that
            // is 3 cm/s, or 0.5 mm per 60 Hz step. The cap takes over from about 3.3 cm.
            Vector3 step = -offset / distance *
                (Mathf.Min(distance * DriftRate, DriftCap) * dt * Mathf.Clamp01(strength));
            // The caller moves the body by exactly this step. Shifting both stages by it too keeps
            // the filters in line with the moved body, so the same offset is not corrected again
            // on later frames.
            state.A += step; state.B += step;
            return step;
        }

        private static float _switchCheckAt = -10f;

        private static bool SwitchedOff()
        {
            if (!Plugin.Diagnosing) return false;
            float now = Time.unscaledTime;
            if (now - _switchCheckAt < 2f) return _switchedOff;
            _switchCheckAt = now;
            bool off;
            try
            {
                string dir = FinalAscentStore.Folder;
                off = dir != null && File.Exists(Path.Combine(dir, OffFile));
            }
            catch (Exception) { off = false; }
            if (off != _switchedOff)
            {
                _switchedOff = off;
                Plugin.Log.LogInfo($"[FinalAscent] Stand hold A/B: {(off ? "OFF" : "ON")} ({OffFile} {(off ? "present" : "gone")}).");
            }
            return off;
        }

        internal static bool SwitchedOffNow => _switchedOff && Plugin.Diagnosing;

        internal static void Pushed(Character who)
        {
            // Only the local character opens the quiet window. It is timed on the fixed clock,
            // like the check in Postfix.
            if (who != null && who.IsLocal) _pushedAt = Time.fixedTime;
        }

        // While walking, only the velocity sideways to the input direction is damped - forward
        // speed, gravity and slope response stay the engine's.
        private static void Walk(Character me, Bodypart hip, Vector2 input, float strength)
        {
            Vector3 forward = me.data.lookDirection_Flat * input.y
                + me.data.lookDirection_Right * input.x;
            forward.y = 0f;
            // Opposing input and look components can cancel out, leaving no direction to measure
            // sideways against.
            if (forward.sqrMagnitude < 0.0001f) return;
            forward.Normalize();
            Vector3 v = hip.Rig.linearVelocity;
            v.y = 0f;
            // This is the horizontal velocity with its component along the input direction
            // removed.
            Vector3 side = v - Vector3.Dot(v, forward) * forward;
            // Sideways speed above 0.6 m/s is taken as deliberate and left alone.
            if (side.magnitude > SideCreep) return;
            Vector3 add = -side * SideDamp * strength;
            foreach (Bodypart part in me.refs.ragdoll.partList)
            {
                if (part == null || part.Rig == null || part.Rig.isKinematic) continue;
                part.Rig.linearVelocity += add;
            }
            FinalAscentJitterProbe.Kick(me, add.magnitude);
        }

        // Does the hips ray land on a surface that moves? One straight-down raycast over the
        // terrain mask: a non-kinematic rigidbody is moving ground. While the jitter probe is
        // live, the surface's name is passed on.
        private static bool OnMovingGround(Vector3 hip, out string ground)
        {
            ground = null;
            // The ray reaches 2.5 m below the hips and ignores triggers.
            if (Physics.Raycast(hip, Vector3.down, out RaycastHit h, 2.5f,
                    HelperFunctions.terrainMapMask, QueryTriggerInteraction.Ignore)
                && h.rigidbody != null && !h.rigidbody.isKinematic)
            {
                // The name string is built only while the probe is live.
                ground = FinalAscentJitterProbe.Live ? $"{h.collider.name} on {h.rigidbody.name}" : null;
                return true;
            }
            return false;
        }

        // Which gate turned the hold down. The state-flag gates come first, so a knocked-out body
        // files "unconscious", not "ragdoll"; a body with every flag set files "ragdoll" when it
        // has lost ragdoll control, otherwise "steep".
        private static int WhyNot(Character me)
        {
            CharacterData d = me.data;
            // The order sets which name is filed when several gates fail at once.
            if (d == null || me.input == null || d.dead || d.passedOut || !d.fullyConscious) return 3;
            if (d.isClimbing || d.isRopeClimbing || d.isVineClimbing) return 2;
            if (!d.isGrounded) return 1;
            if (d.isCarried || d.carrier != null) return 4;
            if (me.warping) return 5;
            // Every flag checked here passed, so with full ragdoll control only the groundNormal
            // test in Controlled can have failed.
            if (d.currentRagdollControll >= 0.9f) return 7;
            return 6;
        }

        private static float Strength(Character me)
        {
            Vector3 at = me.Center;
            if (!FinalAscentChain.Active) return Ramp(at);
            return BuilderRamp(at);
        }

        internal static float Ramp(Vector3 at)
        {
            if (!Allowed()) return 0f;
            // InverseLerp clamps to 0..1, so the origin side gives 0 and far out gives 1.
            return Mathf.InverseLerp(From, Full, at.magnitude);
        }

        private static bool Allowed() =>
            FinalAscent.Active && !FinalAscentBuilder.Building && FinalAscentBallBody.Local == null;

        internal static float BuilderRamp(Vector3 at)
        {
            if (!FinalAscentChain.Active || !Allowed()) return 0f;
            return BuilderStrength(at);
        }

        internal static float BuilderStrength(Vector3 at)
        {
            // Max keeps the chain strength at least as high as the classic ramp. SelfTest checks
            // exactly that.
            return Mathf.Max(Mathf.InverseLerp(From, Full, at.magnitude),
                BandStrength(FinalAscentClimbHold.Largest(at)));
        }

        /// <summary>
        /// Only the size of Largest matters; its sign is dropped.
        /// </summary>
        internal static float BandStrength(float largest) =>
            Mathf.InverseLerp(BandFrom, BandFull, Mathf.Abs(largest));

        // Grounded, not climbing, conscious, not carried or warping, in ragdoll control, on
        // flat enough ground.
        private static bool Controlled(Character me)
        {
            CharacterData d = me.data;
            // These checks must stay in step with WhyNot, which names the first one that fails.
            return d != null && d.isGrounded && !d.isClimbing && !d.isRopeClimbing && !d.isVineClimbing
                && !d.dead && !d.passedOut && d.fullyConscious && !d.isCarried && d.carrier == null
                && !me.warping && d.currentRagdollControll >= 0.9f && d.groundNormal.y >= Flat && me.input != null;
        }

        // Synthetic checks of the strength ramps and the drift band.
        internal static List<string> SelfTest()
        {
            List<string> o = new List<string>();
            void Check(string what, bool ok) => o.Add((ok ? "ok " : "FAIL ") + "stand hold: " + what);
            Check("band 0 at 2048", BandStrength(BandFrom) == 0f && BandStrength(-1000f) == 0f);
            Check("band half at 3072", Mathf.Abs(BandStrength(-3072f) - 0.5f) < 1e-6f);
            Check("band full at 4096", BandStrength(BandFull) == 1f && BandStrength(-7135f) == 1f);
            Vector3[] pts = {
                new Vector3(10.2f, -6651, -7018.7f), new Vector3(9.8f, 1875.5f, -2542f),
                new Vector3(3f, 1805.2f, 5133.5f), new Vector3(-3.6f, 5589, 5686.4f)
            };
            float[] strengths = { 1f, 0.241f, 1f, 1f };
            for (int i = 0; i < pts.Length; i++)
            {
                float oldStrength = Mathf.InverseLerp(From, Full, pts[i].magnitude);
                float newStrength = BuilderStrength(pts[i]);
                Check($"spot {i} strength {newStrength:F2} (was {oldStrength:F2})",
                    Mathf.Abs(newStrength - strengths[i]) < 0.01f && newStrength >= oldStrength);
            }
            Check("far spot stays full", BuilderStrength(new Vector3(1f, 13624f, 13090f)) == 1f);
            Check("near the origin stays off", BuilderStrength(new Vector3(16f, 3f, -374f)) == 0f);

            // This is the cap per 60 Hz step, 0.05/60, about 0.83 mm, plus a small rounding slack.
            const float mostStep = DriftCap / 60f + 1e-6f;
            float most, guard;
            int acted;
            // Pure sway with no creep must never trigger a single step.
            SimulateDrift(0f, 0.1f, 1f, out most, out acted);
            Check($"sway alone is left free ({acted} steps moved)", acted == 0 && most == 0f);
            guard = SimulateDrift(0.03f, 0f, 1f, out most, out acted);
            Check($"3 cm/s creep held within {guard*100:F1} cm, at most {most*1000:F2} mm per step",
                guard < 0.06f && most <= mostStep && acted > 0);
            float swayGuard = SimulateDrift(0.03f, 0.1f, 1.2f, out float swayMost, out _);
            Check($"creep under sway held within {swayGuard*100:F1} cm", swayGuard < 0.07f && swayMost <= mostStep);
            DriftState vertical = DriftState.At(Vector3.zero);
            // A 0.5 m vertical move must produce no shift.
            Vector3 verticalStep = Nudge(ref vertical, new Vector3(0f, .5f, 0f), Vector3.zero, 1f, 1f/60f);
            Check("vertical untouched", verticalStep == Vector3.zero);
            return o;
        }

        // Two minutes at 60 Hz of a body creeping and swaying along x under the band hold.
        // Returns the largest filtered offset in the second minute.
        internal static float SimulateDrift(float creep, float sway, float hz, out float most, out int acted)
        {
            const float dt = 1f / 60f;
            DriftState state = DriftState.At(Vector3.zero);
            Vector3 at = Vector3.zero;
            most = 0f;
            acted = 0;
            float guard = 0f;
            // 7200 steps at 60 Hz is two minutes. The guard is measured only from step 3600, after
            // the filters have settled.
            for (int step = 0; step < 7200; step++)
            {
                float t = step * dt;
                at.x += (creep + sway * Mathf.Sin(2f * Mathf.PI * hz * t)) * dt;
                Vector3 nudge = Nudge(ref state, at, Vector3.zero, 1f, dt);
                at += nudge;
                most = Mathf.Max(most, nudge.magnitude);
                if (nudge != Vector3.zero) acted++;
                // The guard tracks the filtered offset, not the raw position.
                if (step >= 3600) guard = Mathf.Max(guard, Mathf.Abs(state.B.x));
            }
            return guard;
        }
    }

    // Any deliberate force on the local character restarts the hold's quiet window.
    [HarmonyPatch(typeof(Character), "AddForce", new[] { typeof(Vector3), typeof(float), typeof(float) })]
    internal static class FinalAscentStandHoldPush
    {
        private static void Postfix(Character __instance) => FinalAscentStandHold.Pushed(__instance);
    }

    [HarmonyPatch(typeof(Character), "RPCA_AddForceAtPosition")]
    internal static class FinalAscentStandHoldPushAt
    {
        private static void Postfix(Character __instance) => FinalAscentStandHold.Pushed(__instance);
    }
}
