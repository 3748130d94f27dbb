/*
 * Harmony patches that turn a night into a Blood Moon: a reddened moon, sun light and sky gradient
 * that fade in and out, plus creatures that FinalAscentBloodMoon.Summoned accepts, which are made
 * more aggressive when they start. The sky patch keeps its state in the static Wanted and Lift.
 * Wanted is set from outside, Lift eases toward it in the UpdateCycle prefix, and the postfix then
 * blends the game's freshly written colours by Lift. Each creature patch branches on the Photon
 * owner flag: only the owning client picks targets or forces a chase, while the other clients copy
 * stats or the state they saw. Summoned creatures are passed to FinalAscentCrimsonHunt.Track.
 */
using System;
using System.Linq;
using HarmonyLib;
using Peak.Afflictions;
using UnityEngine;

namespace TrueFinalAscent
{
    [HarmonyPatch(typeof(DayNightManager), "UpdateCycle")]
    internal static class FinalAscentBloodMoonSky
    {
        /// <summary>
        /// Moon intensity the postfix pulls toward at full Lift; it only ever raises the moon's
        /// value this frame and never lowers it.
        /// </summary>
        private const float Glowing = 6.2f;

        /// <summary>
        /// Colours the blend reaches at Lift 1: one for the moon and sun light, and three for the
        /// global sky gradient below.
        /// </summary>
        private static readonly Color Moonlight = new Color(0.875f, 0.263f, 0.21f, 1f);
        private static readonly Color SkyHigh = new Color(0.149f, 0.026f, 0.028f, 1f);
        private static readonly Color SkyMid = new Color(0.236f, 0.044f, 0.039f, 1f);
        private static readonly Color SkyLow = new Color(0.324f, 0.074f, 0.057f, 1f);
        /// <summary>
        /// Shader property IDs are looked up once, so the per-frame postfix reads and writes the
        /// sky globals by integer key.
        /// </summary>
        private static readonly int TopKey = Shader.PropertyToID("SkyTopColor");
        private static readonly int MidKey = Shader.PropertyToID("SkyMidColor");
        private static readonly int LowKey = Shader.PropertyToID("SkyBottomColor");

        /// <summary>
        /// What the turn is meant to do - set by FinalAscent per night. The effect
        /// itself goes down again over seconds (FadeSeconds) instead of cutting
        /// off.
        /// </summary>
        internal static bool Wanted;

        /// <summary>How much of the turn is on right now - 0 day/off, 1 full Blood Moon.</summary>
        internal static float Lift;
        /// <summary>
        /// Lift moves at most Time.deltaTime / 6 per call, so a full swing from 0 to 1 or back
        /// takes six seconds; half a second of frames moves it about 0.083.
        /// </summary>
        private const float FadeSeconds = 6f;

        /// <summary>
        /// Game time before which the glow may not rise; HoldFor sets it and Prefix checks it.
        /// </summary>
        private static float _dawn;
        /// <summary>
        /// Delays the rise of the glow, but only while none of it is showing: at Lift above 0 the
        /// delay becomes 0 and the fade carries on. Returns the delay actually used, e.g.
        /// HoldFor(5) gives 5 at Lift 0 and 0 at Lift 0.3.
        /// </summary>
        internal static float HoldFor(float seconds)
        {
            float r = Lift > 0f ? 0f : seconds;
            _dawn = Time.time + r;
            return r;
        }

        private static void Prefix(DayNightManager __instance)
        {
            // The glow rises only when it is wanted, past the hold time and at night (isDay below
            // 0.5); if any of these fails, Lift fades back toward 0 instead of dropping at once.
            bool wantGlow = Wanted && Time.time >= _dawn && __instance.isDay < 0.5f;
            Lift = Mathf.MoveTowards(Lift, wantGlow ? 1f : 0f, Time.deltaTime / FadeSeconds);
        }

        /// <summary>
        /// Only the amount the effect calls for is pulled towards it. Postfix,
        /// because UpdateCycle writes the sky again around this.
        /// </summary>
        private static void Postfix(DayNightManager __instance)
        {
            // At Lift 0 the sky stays exactly as UpdateCycle wrote it this frame.
            if (Lift <= 0f || __instance.moon == null) return;
            var moon = __instance.moon;
            // Blends from the value the game just set, e.g. a moon at 2 with Lift 0.5 gives 4.1;
            // the result is kept only if it is brighter, so a moon already above 6.2 is left
            // alone.
            float intensity = Mathf.Lerp(moon.intensity, Glowing, Lift);
            if (intensity > moon.intensity) moon.intensity = intensity;
            // Colours are blended rather than replaced, so at partial Lift the game's own colours
            // still show through, and at Lift 1 they equal the Blood Moon colours.
            moon.color = Color.Lerp(moon.color, Moonlight, Lift);
            if (__instance.sun != null) __instance.sun.color = Color.Lerp(__instance.sun.color, Moonlight, Lift);
            // Reads back the global sky colour the game set and moves it toward the red gradient
            // by the same fraction.
            Shader.SetGlobalColor(TopKey, Color.Lerp(Shader.GetGlobalColor(TopKey), SkyHigh, Lift));
            Shader.SetGlobalColor(MidKey, Color.Lerp(Shader.GetGlobalColor(MidKey), SkyMid, Lift));
            Shader.SetGlobalColor(LowKey, Color.Lerp(Shader.GetGlobalColor(LowKey), SkyLow, Lift));
        }
    }

    [HarmonyPatch(typeof(MushroomZombie), "Start")]
    internal static class FinalAscentBloodMoonZombies
    {
        /// <summary>
        /// Records the zombie's state before Start runs and hands it to Postfix through Harmony's
        /// __state.
        /// </summary>
        private static void Prefix(MushroomZombie __instance, out MushroomZombie.State __state) => __state = __instance._currentState;

        private static void Postfix(MushroomZombie __instance, MushroomZombie.State __state)
        {
            var pv = __instance.photonView;
            if (!FinalAscentBloodMoon.Summoned(pv)) return;
            FinalAscentCrimsonHunt.Track(__instance);
            // On the owning client the zombie is forced into Chasing straight away.
            if (pv.IsMine)
            {
                __instance.currentState = MushroomZombie.State.Chasing;
                FinalAscentBloodMoon.Once("Pilzzombie", true,
                    "chases at once (Chasing), vanilla picks the target in the first frame.");
            }
            else
            {
                // Other clients keep the state the zombie had before Start, except that Idle is
                // turned into Chasing, the state the owner sets.
                var seen = __state == MushroomZombie.State.Idle ? MushroomZombie.State.Chasing : __state;
                __instance.currentState = seen;
                FinalAscentBloodMoon.Once("Pilzzombie", false,
                    $"state {seen} adopted (before Start: {__state}).");
            }
        }
    }

    [HarmonyPatch(typeof(Mob), "Start")]
    internal static class FinalAscentBloodMoonMobs
    {
        /// <summary>
        /// Private Mob members reached by reflection. Any of them can be null if the member is not
        /// found, and each use below checks for that.
        /// </summary>
        private static readonly System.Reflection.FieldInfo LastAttacked =
            AccessTools.Field(typeof(Mob), "_timeLastAttacked");
        private static readonly System.Reflection.FieldInfo Cooldown =
            AccessTools.Field(typeof(Mob), "attackCooldown");
        private static readonly System.Reflection.FieldInfo Rest =
            AccessTools.Field(typeof(Mob), "postAttackRest");
        private static readonly System.Reflection.MethodInfo SetTarget =
            AccessTools.PropertySetter(typeof(Mob), "targetChar");
        private static readonly System.Reflection.MethodInfo Valid =
            AccessTools.Method(typeof(Mob), "TargetValid");

        /// <summary>
        /// Static and shared by all mobs, so an arming failure is logged only once across every
        /// mob.
        /// </summary>
        private static bool _warned;

        private static void Postfix(Mob __instance)
        {
            var pv = __instance.photonView;
            if (!FinalAscentBloodMoon.Summoned(pv)) return;
            var kind = __instance.GetType().Name;
            // The frog aims on its own (FinalAscentBloodMoonFrogs).
            if (__instance is FrogTongue)
            {
                // Frogs are only woken and tracked here, so none of the stat changes below reach
                // them.
                __instance.sleeping = false;
                FinalAscentCrimsonHunt.Track(__instance);
                FinalAscentBloodMoon.Once(kind, pv.IsMine, "aims on its own (FinalAscentBloodMoonFrogs).");
                return;
            }
            try
            {
                // Aggro range is raised to at least 30 and never shrunk. Speed and turn rate grow
                // by 35 %, e.g. a speed of 4 becomes 5.4.
                __instance.aggroDistance = Mathf.Max(__instance.aggroDistance, 30f);
                __instance.movementSpeed *= 1.35f;
                __instance.turnRate *= 1.35f;
                __instance.sleeping = false;
                // Backdates the last attack by cooldown plus rest, e.g. at time 100 with cooldown
                // 2 and rest 1 it becomes 97, so the full wait has already elapsed when the mob
                // starts.
                if (LastAttacked != null && Cooldown != null && Rest != null)
                    LastAttacked.SetValue(__instance, Time.time - (float)Cooldown.GetValue(__instance) - (float)Rest.GetValue(__instance));
                // Tracked with its raised speed, which the hunt's pace builds on.
                FinalAscentCrimsonHunt.Track(__instance);

                // Only the owner of each object decides about targets.
                if (!pv.IsMine)
                {
                    FinalAscentBloodMoon.Once(kind, false, "stats adopted, target comes from the owner.");
                    return;
                }

                // The prey is written through the private targetChar setter; with no prey the
                // target the game itself searches for stays in charge.
                var prey = Prey(__instance);
                if (prey != null && SetTarget != null) SetTarget.Invoke(__instance, new object[] { prey });
                FinalAscentBloodMoon.Once(kind, true,
                    prey != null
                        ? "chases at once - target '" + prey.name + "' at " + Vector3.Distance(__instance.transform.position, prey.Center).ToString("0") + " m."
                        : "nobody valid, vanilla's search takes over.");
            }
            catch (Exception e)
            {
                // Changes made before the exception stay applied; the mob is not rolled back.
                if (!_warned)
                {
                    _warned = true;
                    Plugin.Log.LogWarning("[FinalAscent] Blood Moon: summoned " + kind + " could not be armed (" + e.GetType().Name + ": " + e.Message + ") - it behaves like vanilla.");
                }
            }
        }

        /// <summary>
        /// The closest victim the game itself would accept - living, conscious, not spellproof.
        /// Going through the game's own TargetValid first keeps this mod from redirecting a
        /// mob at someone vanilla would never have picked.
        /// </summary>
        private static Character Prey(Mob mob)
        {
            // Keeps only a strictly closer candidate, so on a tie the one met first wins; returns
            // null when no one passes the filters.
            Character best = null;
            float bestDistance = float.MaxValue;
            foreach (var candidate in PlayerHandler.GetAllPlayerCharacters())
            {
                // Skipped: missing, dead or not fully conscious characters, those immune to the
                // blood weather, those TargetValid rejects, and those already under poison over
                // time.
                if (candidate == null || candidate.data == null || candidate.data.dead || !candidate.data.fullyConscious) continue;
                if (FinalAscentWeatherApi.Immune(candidate, "blood")) continue;
                if (Valid != null && !(bool)Valid.Invoke(mob, new object[] { candidate })) continue;
                if (candidate.refs.afflictions.HasAfflictionType(Affliction.AfflictionType.PoisonOverTime, out _)) continue;

                float distance = Vector3.Distance(mob.transform.position, candidate.Center);
                if (distance >= bestDistance) continue;
                bestDistance = distance;
                best = candidate;
            }
            return best;
        }
    }

    [HarmonyPatch(typeof(FrogTongue), "CheckAllCharacters")]
    internal static class FinalAscentBloodMoonFrogs
    {
        private static readonly System.Reflection.FieldInfo CheckTimer =
            AccessTools.Field(typeof(FrogTongue), "_checkTimer");
        private static readonly System.Reflection.FieldInfo AttackTimer =
            AccessTools.Field(typeof(FrogTongue), "_attackCheckTimer");

        private const float Chance = 0.4f;

        /// <summary>
        /// Returning true runs the game's own CheckAllCharacters, either because a reflected timer
        /// is missing or because the frog is not summoned; returning false replaces it.
        /// </summary>
        private static bool Prefix(FrogTongue __instance)
        {
            if (CheckTimer == null || AttackTimer == null) return true;
            if (!FinalAscentBloodMoon.Summoned(__instance.photonView)) return true;
            // While the rest pause holds, the frog does nothing this check and its timers are left
            // untouched.
            if (FinalAscentRestPause.Paused) return false;

            var body = __instance.transform.position;
            Character grabbing = null; float grabbingDist = float.MaxValue;
            Character nearest = null; float nearestDist = float.MaxValue;
            foreach (var candidate in Character.AllCharacters)
            {
                if (candidate == null || candidate.data == null || candidate.data.dead) continue;
                if (FinalAscentWeatherApi.Immune(candidate, "blood")) continue;
                if (FinalAscentRestPause.Shelters(candidate)) continue;
                float d = Vector3.Distance(body, candidate.Center);
                if (d > __instance.maxDistance) continue;

                // The first character met inside leapAwayDistance ends the check at once: every
                // client is told to hop the frog along the flat direction away from that
                // character, and no grab is tried.
                if (d < __instance.leapAwayDistance)
                {
                    var away = body - candidate.Center;
                    away.y = 0f;
                    __instance.photonView.RPC("RPCA_FrogAction", Photon.Pun.RpcTarget.All, new object[] { candidate.photonView, FrogTongue.FrogActionType.Hop, away.normalized });
                    CheckTimer.SetValue(__instance, __instance.hopAwayCooldown);
                    return false;
                }

                if (d < nearestDist) { nearestDist = d; nearest = candidate; }
                // A grab target must also be conscious, not falling, past the global frog cooldown
                // since its last frogging, and in view from the drag point with no terrain
                // between; the nearest target needs none of these.
                if (d < grabbingDist
                    && !candidate.data.fullyPassedOut
                    && candidate.data.fallSeconds <= 0f
                    && candidate.data.lastFroggedTime + __instance.globalFrogCooldown < Time.time
                    && !Physics.Linecast(__instance.dragPoint.position, candidate.Center, HelperFunctions.terrainMapMask))
                {
                    grabbingDist = d;
                    grabbing = candidate;
                }
            }

            // With a grab target and a ready attack timer the frog licks on a 40 % roll. A failed
            // roll or an unready timer falls through to moving toward the nearest character, and
            // with nobody in range it waits checkFrequency.
            if (grabbing != null && (float)AttackTimer.GetValue(__instance) <= 0f && UnityEngine.Random.value < Chance)
            {
                __instance.photonView.RPC("RPCA_FrogAction", Photon.Pun.RpcTarget.All, new object[] { grabbing.photonView, FrogTongue.FrogActionType.Air, Vector3.zero });
                CheckTimer.SetValue(__instance, __instance.hopAwayCooldown);
                AttackTimer.SetValue(__instance, __instance.lickCooldown);
            }
            else if (nearest != null)
            {
                __instance.photonView.RPC("RPCA_FrogAction", Photon.Pun.RpcTarget.All, new object[] { nearest.photonView, FrogTongue.FrogActionType.Frog, Vector3.zero });
                CheckTimer.SetValue(__instance, __instance.repositionCooldown);
            }
            else
            {
                CheckTimer.SetValue(__instance, __instance.checkFrequency);
            }
            return false;
        }
    }

    [HarmonyPatch(typeof(VenusFlyTrap), "Start")]
    internal static class FinalAscentBloodMoonTraps
    {
        private static void Postfix(VenusFlyTrap __instance)
        {
            // Uses the trap's own view, or else the first PhotonView among its parents, for the
            // summon check and the owner flag.
            var pv = __instance.view != null ? __instance.view : __instance.GetComponentInParent<Photon.Pun.PhotonView>();
            if (!FinalAscentBloodMoon.Summoned(pv)) return;
            // E.g. a 10 s cooldown becomes 5 s and 2 poison becomes 3.
            __instance.cooldownTime *= 0.5f;
            __instance.poisonDamage *= 1.5f;
            FinalAscentCrimsonHunt.Track(__instance);
            FinalAscentBloodMoon.Once("Fleischfresser", pv.IsMine, "half cooldown, 1.5x poison.");
        }
    }
}
