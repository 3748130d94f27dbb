/*
 * Tracks short situations around the local player and, when one completes, earns or advances a
 * badge through FinalAscentBadges. Harmony prefixes on Character.Fall, RPCA_PassOut,
 * RPCA_UnPassOut and RPCA_Die drive a kick chain. A Fall during the grab's kick coroutine records
 * the victim, and a faint with more injury than at the kick marks them. A death while still
 * fainted earns the badge, and waking drops it. Frame must run every frame to drive the combo,
 * summit-fire, bounce and climb checks, each with its own static state. Snapping and Broke pair up
 * by view ID, and a prefix and postfix on CharacterGrabbing.Reach count friend grabs.
 */
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;

namespace TrueFinalAscent
{
    internal static class FinalAscentBadgeMoves
    {
        /// <summary>
        /// Length of the window Combo opens: ComboFrame must see the climb height reached within 13
        /// seconds of that call.
        /// </summary>
        private const float ComboSeconds = 13f;
        /// <summary>
        /// Metres above the last grounded height, after unitsToMeters conversion, that ComboFrame
        /// needs while the player is climbing.
        /// </summary>
        private const float ComboHeight = 75f;
        /// <summary>
        /// Seconds after the kick in which a pass-out still counts: at Time.time 100, a kick at 90
        /// qualifies and a kick at 84 does not.
        /// </summary>
        private const float FaintWindow = 15f;

        // The summit fire is checked twice a second, on the unscaled clock.
        private const float FireEvery = 0.5f;

        /// <summary>
        /// Time.time of the last recorded kick, paired with _kicked, which holds the victim's view
        /// ID or -1 when none is tracked.
        /// </summary>
        private static float _kickedAt;
        /// <summary>
        /// The victim's Injury status at the moment of the kick, the baseline PassingOut compares
        /// against.
        /// </summary>
        private static float _kickedInjury;
        /// <summary>
        /// Set only once the victim faints with more injury than the baseline; Woke and Dying both
        /// clear it.
        /// </summary>
        private static bool _kickedFainted;
        /// <summary>
        /// Whether a summit fire was present at the previous check, so FireFrame can see a change
        /// from none to one.
        /// </summary>
        private static bool _fireSeen;
        /// <summary>
        /// Unscaled time of the next fire check.
        /// </summary>
        private static float _fireNext;
        /// <summary>
        /// Metres above the bounce start that a mini character must reach.
        /// </summary>
        private const float FlyHeight = 50f;
        /// <summary>
        /// Seconds after Bounced in which that height must be reached.
        /// </summary>
        private const float BounceWindow = 8f;
        // A rise bigger than this between two frames is a jump or a teleport, not climbing.
        private const float ClimbStepMost = 5f;

        /// <summary>
        /// Centre height on the previous climbing frame; it is only meaningful while _climbHas is
        /// true.
        /// </summary>
        private static float _climbY;
        /// <summary>
        /// False on the first climbing frame, so that frame only sets a baseline and adds no
        /// distance.
        /// </summary>
        private static bool _climbHas;
        /// <summary>
        /// Metres climbed but not yet reported, paid out once they reach a whole metre, so Advance
        /// is not called every frame with tiny amounts.
        /// </summary>
        private static float _climbOwed;

        /// <summary>
        /// Marks a view ID as being pulled apart, and a later Broke for the same ID decides the
        /// badge; adding an ID twice changes nothing because the set holds it once.
        /// </summary>
        internal static void Snapping(int viewId)
        {
            _snapping.Add(viewId);
        }

        internal static void Broke(int viewId, Character blame)
        {
            // Remove always runs first, so the mark is cleared even when blame is null or remote;
            // only a local blamed character earns the badge.
            if (_snapping.Remove(viewId) && blame != null && blame.IsLocal)
            {
                FinalAscentBadges.Earn("tornapart");
            }
        }
        /// <summary>
        /// Time.time at which the bounce began.
        /// </summary>
        private static float _bounceAt;
        /// <summary>
        /// Becomes true once the player has left the ground, after which landing ends the attempt.
        /// </summary>
        private static bool _bounceAloft;

        /// <summary>
        /// Only the local character opens the window, and a second call restarts it from now
        /// instead of adding time.
        /// </summary>
        internal static void Combo(Character me)
        {
            if (me == null || !me.IsLocal)
            {
                return;
            }
            _comboUntil = Time.time + ComboSeconds;
        }

        internal static void Kicked(Character victim)
        {
            // Local, data-less or already dead victims are ignored, so only kicks on others start
            // anything.
            if (victim == null || victim.IsLocal || victim.data == null || victim.data.dead)
            {
                return;
            }
            if (victim.isZombie)
            {
                MushroomZombie zombie = victim.GetComponentInParent<MushroomZombie>();
                // A zombie counts only while Chained, Helped or ReturnFromChase, not passed out
                // and not already falling; either way zombies never enter the faint chain.
                if (zombie != null
                    && (zombie.currentState == MushroomZombie.State.Chained
                        || zombie.currentState == MushroomZombie.State.Helped
                        || zombie.currentState == MushroomZombie.State.ReturnFromChase)
                    && !victim.data.passedOut && !victim.data.fullyPassedOut
                    && victim.data.fallSeconds <= 0f)
                {
                    FinalAscentBadges.Advance("selfdefense", 1f);
                }
                return;
            }
            // An AI is not remembered: it will not recover for anyone.
            if (victim.isBot || victim.photonView == null || victim.refs == null || victim.refs.afflictions == null)
            {
                return;
            }
            // A new kick replaces any victim tracked earlier, and the injury reading lets
            // PassingOut tell whether injury rose since the kick.
            _kicked = victim.photonView.ViewID;
            _kickedAt = Time.time;
            _kickedInjury = victim.refs.afflictions.GetCurrentStatus(CharacterAfflictions.STATUSTYPE.Injury);
            _kickedFainted = false;
        }

        internal static void PassingOut(Character who)
        {
            // Runs before the pass-out RPC body, so data.passedOut still false means this is a
            // fresh faint and not a repeat.
            if (_kicked < 0 || who == null || who.photonView == null || who.photonView.ViewID != _kicked)
            {
                return;
            }
            if (Time.time - _kickedAt > FaintWindow || who.data == null || who.data.passedOut || who.data.dead)
            {
                return;
            }
            // The 0.01 margin absorbs float noise: with a baseline of 0.2, an injury of 0.205 does
            // not count but 0.25 does.
            if (who.refs.afflictions.GetCurrentStatus(CharacterAfflictions.STATUSTYPE.Injury) > _kickedInjury + 0.01f)
            {
                _kickedFainted = true;
            }
        }

        internal static void Woke(Character who)
        {
            // Waking ends the chain, so only a victim who dies without recovering first earns the
            // badge.
            if (who != null && who.photonView != null && who.photonView.ViewID == _kicked)
            {
                _kicked = -1;
                _kickedFainted = false;
            }
        }

        internal static void Dying(Character who)
        {
            // Runs before the death RPC body, so data.dead is still false for a live victim here.
            if (_kicked < 0 || who == null || who.photonView == null || who.photonView.ViewID != _kicked)
            {
                return;
            }
            bool fainted = _kickedFainted && who.data != null && !who.data.dead && who.data.passedOut;
            // The tracked kick is cleared whether or not the badge is earned, so one victim can
            // pay out only once.
            _kicked = -1;
            _kickedFainted = false;
            if (fainted)
            {
                FinalAscentBadges.Earn("impostor");
            }
        }

        // ---------------------------------------------------------------- per-frame bookkeeping

        internal static void Frame()
        {
            // The four checks share no state, so their order does not matter, and each returns
            // early when it has nothing to watch.
            ComboFrame();
            FireFrame();
            BounceFrame();
            ClimbFrame();
        }

        private static void ClimbFrame()
        {
            Character me = Character.localCharacter;
            // Any frame spent not climbing drops the baseline, so height gained by jumping off and
            // grabbing again is not counted.
            if (me == null || me.data == null || me.data.dead || !me.data.isClimbingAnything)
            {
                _climbHas = false;
                return;
            }
            var centre = me.Center;
            if (_climbHas)
            {
                // Example: the centre rising from 10.0 to 10.3 units adds 0.3 times unitsToMeters.
                // A drop, or a jump of more than 5 metres, adds nothing, but the baseline still
                // moves to the new height.
                float climbed = (centre.y - _climbY) * CharacterStats.unitsToMeters;
                if (climbed > 0f && climbed <= ClimbStepMost)
                {
                    _climbOwed += climbed;
                }
            }
            _climbY = centre.y;
            _climbHas = true;
            // Paid in one Advance: steps of 0.4, 0.4 and 0.3 pay out 1.1 and reset the owed
            // distance to zero.
            if (_climbOwed >= 1f)
            {
                FinalAscentBadges.Advance("soremuscles", _climbOwed);
                _climbOwed = 0f;
            }
        }

        internal static void Bounced(Character me)
        {
            // Only mini characters start a bounce, and a new bounce restarts the attempt from the
            // current height.
            if (!FinalAscentSize.Mini(me))
            {
                return;
            }
            _bounceFrom = me.Center.y;
            _bounceAt = Time.time;
            _bounceAloft = false;
        }

        private static void BounceFrame()
        {
            // NaN means no bounce is in progress; the field starts as NaN and goes back to it
            // whenever an attempt ends.
            if (float.IsNaN(_bounceFrom))
            {
                return;
            }
            Character me = Character.localCharacter;
            // Any of these ends the attempt: no character, death, climbing, landing after being
            // airborne, the 8 second window passing, or no longer being mini.
            if (me == null || me.data == null || me.data.dead || me.data.isClimbingAnything
                || (_bounceAloft && me.data.isGrounded) || Time.time - _bounceAt > BounceWindow
                || !FinalAscentSize.Mini(me))
            {
                _bounceFrom = float.NaN;
                return;
            }
            // This runs only after the grounded test above, so the frame of the bounce itself,
            // still on the ground, does not end the attempt.
            if (!me.data.isGrounded)
            {
                _bounceAloft = true;
            }
            // Height is measured from the bounce start: from 20 metres the badge comes at 70.
            if ((me.Center.y - _bounceFrom) * CharacterStats.unitsToMeters >= FlyHeight)
            {
                _bounceFrom = float.NaN;
                FinalAscentBadges.Earn("flyweight");
            }
        }

        private static void ComboFrame()
        {
            // A negative _comboUntil means no combo window is open.
            if (_comboUntil < 0f)
            {
                return;
            }
            Character me = Character.localCharacter;
            if (me == null || me.data == null || me.data.dead || me.refs == null || me.refs.climbing == null
                || Time.time > _comboUntil)
            {
                _comboUntil = -1f;
                return;
            }
            // Measured from lastGroundedHeight rather than from where the combo started, so the 75
            // metres count from the ground the player last stood on.
            if (me.data.isClimbing
                && (me.Center.y - me.data.lastGroundedHeight) * CharacterStats.unitsToMeters >= ComboHeight)
            {
                _comboUntil = -1f;
                FinalAscentBadges.Earn("sugarrush");
            }
        }

        private static void FireFrame()
        {
            // Throttled on unscaled time, so the check keeps its half-second step whatever the
            // time scale is.
            if (Time.unscaledTime < _fireNext)
            {
                return;
            }
            _fireNext = Time.unscaledTime + FireEvery;

            if (!Photon.Pun.PhotonNetwork.InRoom || Photon.Pun.PhotonNetwork.CurrentRoom == null)
            {
                // Clearing the room name outside a room means any later room, even one with the
                // same name, starts a new tally.
                _fireRoom = "";
                return;
            }
            bool sees = FinalAscentSummitFire.Current() != null;
            string room = Photon.Pun.PhotonNetwork.CurrentRoom.Name;
            if (room != _fireRoom)
            {
                // A new room starts the tally over, its own fire or none, with no badge for
                // standing by a fire that was already sleeping when the scene opened.
                _fireRoom = room;
                _fireSeen = sees;
                return;
            }
            // Only the change from no fire to fire earns camping; a fire that stays lit across
            // checks earns nothing more.
            if (sees && !_fireSeen)
            {
                FinalAscentBadges.Earn("camping");
            }
            _fireSeen = sees;
        }

        /// <summary>
        /// -1 means no combo window is open.
        /// </summary>
        private static float _comboUntil = -1f;
        /// <summary>
        /// -1 means no kick victim is tracked.
        /// </summary>
        private static int _kicked = -1;
        private static string _fireRoom = "";

        // ---------------------------------------------------------------- tornapart

        private static readonly HashSet<int> _snapping = new HashSet<int>();

        /// <summary>
        /// Starts as NaN, so BounceFrame does nothing until Bounced is called.
        /// </summary>
        private static float _bounceFrom = float.NaN;
    }

    // Counts how deep the grab's kick coroutine is running, so a Fall handed out inside it reads as a kick.
    [HarmonyPatch]
    internal static class FinalAscentBadgeKickRoutine
    {
        /// <summary>
        /// Raised on entry to each step of the kick coroutine and lowered in the finalizer, which
        /// Harmony runs even when the step throws, so the count returns to zero.
        /// </summary>
        internal static int Depth;
        private static System.Reflection.MethodBase _routine;

        /// <summary>
        /// Harmony calls Prepare first; returning false skips this patch class when no kick
        /// coroutine type is found, rather than failing.
        /// </summary>
        private static bool Prepare()
        {
            _routine = Find(typeof(CharacterGrabbing));
            return _routine != null;
        }

        private static System.Reflection.MethodBase TargetMethod()
        {
            return _routine;
        }

        /// <summary>
        /// A coroutine's steps run in MoveNext on a type nested inside the owner. This search goes
        /// depth first through nested types and returns the first whose name contains KickRoutine.
        /// </summary>
        private static System.Reflection.MethodBase Find(System.Type owner)
        {
            foreach (var nested in owner.GetNestedTypes(System.Reflection.BindingFlags.NonPublic
                | System.Reflection.BindingFlags.Public))
            {
                if (nested.Name.IndexOf("KickRoutine", System.StringComparison.Ordinal) >= 0)
                {
                    return AccessTools.Method(nested, "MoveNext");
                }
                var deeper = Find(nested);
                if (deeper != null)
                {
                    return deeper;
                }
            }
            return null;
        }

        private static void Prefix()
        {
            Depth++;
        }

        private static void Finalizer()
        {
            Depth--;
        }
    }

    [HarmonyPatch(typeof(Character), nameof(Character.Fall), typeof(float), typeof(float))]
    internal static class FinalAscentBadgeKickFall
    {
        private static void Prefix(Character __instance)
        {
            // Only a Fall issued while a kick step is running is treated as a kick; every other
            // Fall passes through untouched.
            if (FinalAscentBadgeKickRoutine.Depth > 0)
            {
                FinalAscentBadgeMoves.Kicked(__instance);
            }
        }
    }

    [HarmonyPatch(typeof(Character), nameof(Character.RPCA_PassOut))]
    internal static class FinalAscentBadgeKickFaint
    {
        private static void Prefix(Character __instance)
        {
            // As a prefix it runs before the RPC body, so the character's state still reflects the
            // moment before the faint.
            FinalAscentBadgeMoves.PassingOut(__instance);
        }
    }

    [HarmonyPatch(typeof(Character), nameof(Character.RPCA_UnPassOut))]
    internal static class FinalAscentBadgeKickWoke
    {
        private static void Prefix(Character __instance)
        {
            // Runs before the wake-up RPC body, for any character; Woke itself ignores all but the
            // tracked victim.
            FinalAscentBadgeMoves.Woke(__instance);
        }
    }

    [HarmonyPatch(typeof(Character), nameof(Character.RPCA_Die))]
    internal static class FinalAscentBadgeKickDeath
    {
        private static void Prefix(Character __instance)
        {
            // Runs before the death RPC body, so Dying can still read the victim as alive and
            // passed out.
            FinalAscentBadgeMoves.Dying(__instance);
        }
    }

    // ---------------------------------------------------------------- helping hand

    [HarmonyPatch(typeof(CharacterGrabbing), nameof(CharacterGrabbing.Reach))]
    internal static class FinalAscentBadgeHelpingHand
    {
        // How long the local player must have gone without a friend grab for a new one to count.
        private const float Gap = 0.5f;

        /// <summary>
        /// Reads the grabbing component's private character field, which names the character that
        /// owns it.
        /// </summary>
        private static readonly AccessTools.FieldRef<CharacterGrabbing, Character> Owner =
            AccessTools.FieldRefAccess<CharacterGrabbing, Character>("character");

        private static void Prefix(CharacterGrabbing __instance, out float __state)
        {
            Character me = Owner(__instance);
            // __state carries sinceGrabFriend from before Reach into the Postfix; a non-local
            // owner gets -1, which is below Gap, so the Postfix does nothing.
            __state = me != null && me.IsLocal && me.data != null ? me.data.sinceGrabFriend : -1f;
        }

        private static void Postfix(CharacterGrabbing __instance, float __state)
        {
            // A grab counts only if at least half a second had passed since the previous friend
            // grab, so one hold that spans many Reach calls counts once.
            if (__state < Gap)
            {
                return;
            }
            Character me = Owner(__instance);
            // sinceGrabFriend dropping to zero or below during this Reach means the call grabbed a
            // friend.
            if (me != null && me.data != null && me.data.sinceGrabFriend <= 0f)
            {
                FinalAscentBadges.Advance("helpinghand", 1f);
            }
        }
    }
}
