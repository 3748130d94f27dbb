using System;
using System.Collections.Generic;
using System.Reflection;
using System.Reflection.Emit;
using HarmonyLib;
using UnityEngine;
using Photon.Pun;

namespace TrueFinalAscent;

// how creatures and hazards treat shrunk and grown bodies. every rule steps aside while no body
// has been resized (FinalAscentSizeBody.Any)
internal static class FinalAscentSizeBeasts
{
    internal const float Fling = 3f;     // how much harder a shrunk body is flung
    internal const float Drag = 0.25f;   // what is left of the pull on a grown body

    // counters of the vanilla routines currently running, read by the force and fall patches
    internal static int Puffing, Biting, Twisting, Tonguing, Bouncing, Grabbing;

    // what is left of a spine push on a shrunk body
    internal const float Bounce = 0.4f;

    /// <summary>
    /// A body counts as shrunk only when its shrink amount is past the halfway point.
    /// </summary>
    internal static bool Small(Character who) => who != null && FinalAscentSizeBody.Any && FinalAscentSizeBody.Shrunk(who) > 0.5f;

    internal static bool Large(Character who) => who != null && FinalAscentSizeBody.Any && FinalAscentSizeBody.Grown(who) > 0.5f;

    // caps fall damage for a few seconds after a launch, only for the local player's own body
    internal static void Soft(Character who, float seconds)
    {
        // Only the local client applies the cap, because fall damage of remote bodies is not
        // handled here.
        if (who != null && who.IsLocal && who.refs != null && who.refs.movement != null)
            who.refs.movement.CapFallDamage(0f, seconds);
    }
}

// a plain knockback blast (no status, no affliction) is marked while it explodes
[HarmonyPatch(typeof(AOE), "Explode")]
internal static class FinalAscentSizePuff
{
    private static void Prefix(AOE __instance, ref bool __state)
    {
        // Harmony passes __state from the prefix to the finalizer, so only a blast that was
        // counted gets uncounted.
        __state = Shove(__instance);
        if (__state) FinalAscentSizeBeasts.Puffing++;
    }

    private static Exception Finalizer(bool __state, Exception __exception)
    {
        if (__state) FinalAscentSizeBeasts.Puffing--;
        return __exception;
    }

    /// <summary>
    /// Only a pure push qualifies: knockback with no status amount, no affliction and no extra
    /// statuses.
    /// </summary>
    private static bool Shove(AOE what) => what != null && what.knockback > 0f && what.statusAmount <= 0f
                                           && !what.hasAffliction && (what.addtlStatus == null || what.addtlStatus.Length == 0);
}

// spine collisions: a cactus ball leaves shrunk and grown bodies alone, and a shrunk body takes no poison from spines
[HarmonyPatch(typeof(CollisionModifier), "Collide")]
internal static class FinalAscentSizeSpines
{
    private static bool Prefix(CollisionModifier __instance, Character character, ref float __state)
    {
        // The count goes up before any early return, because the finalizer always takes it back
        // down.
        FinalAscentSizeBeasts.Bouncing++;
        // -1 means nothing was changed. Any damage of zero or more is a value to restore.
        __state = -1f;
        if (character == null || !FinalAscentSizeBody.Any) return true;
        bool small = FinalAscentSizeBeasts.Small(character);
        bool large = FinalAscentSizeBeasts.Large(character);
        // Skipping the original stops the collision from doing anything to a shrunk or grown body.
        if ((small || large) && __instance.GetComponentInParent<CactusBall>() != null) return false;
        if (small && !__instance.applyPetrify
            && __instance.statusType == CharacterAfflictions.STATUSTYPE.Poison)
        {
            // the damage is zeroed for this call and restored in the finalizer
            __state = __instance.damage;
            __instance.damage = 0f;
        }
        return true;
    }

    private static Exception Finalizer(CollisionModifier __instance, float __state, Exception __exception)
    {
        FinalAscentSizeBeasts.Bouncing--;
        if (__state >= 0f) __instance.damage = __state;
        return __exception;
    }
}
// forces applied while one of the marked routines runs are adjusted to the body's size
[HarmonyPatch(typeof(Character), "AddForce", new[] { typeof(Vector3), typeof(float), typeof(float) })]
internal static class FinalAscentSizeForce
{
    private static void Prefix(Character __instance, ref Vector3 move)
    {
        if (!FinalAscentSizeBody.Any) return;
        float big = FinalAscentSizeBody.Grown(__instance);
        float small = FinalAscentSizeBody.Shrunk(__instance);
        // The checks are in priority order. Spines come first, then blasts, then tornado and
        // tongue, then a grown body's own blast, and only the first one that is active applies.
        if (FinalAscentSizeBeasts.Bouncing > 0)
        {
            // a shrunk body gets a softer rebound from spines
            if (small > 0f) move = move * Mathf.Lerp(1f, FinalAscentSizeBeasts.Bounce, small);
            return;
        }
        // a knockback blast does not move a grown body and flings a shrunk one harder, with a fall-damage cushion
        if (FinalAscentSizeBeasts.Puffing > 0)
        {
            if (big > 0.5f) move = Vector3.zero;
            else if (small > 0f)
            {
                // At a shrink amount of 1, a blast push is tripled.
                move = move * Mathf.Lerp(1f, FinalAscentSizeBeasts.Fling, small);
                FinalAscentSizeBeasts.Soft(__instance, 6f);
            }
            return;
        }
        // tornado and frog tongue: a grown body is not pulled by the tongue and only weakly and never
        // upwards by the tornado; a shrunk body is flung harder, with a fall-damage cushion
        if (FinalAscentSizeBeasts.Twisting > 0 || FinalAscentSizeBeasts.Tonguing > 0)
        {
            if (big > 0.5f)
            {
                if (FinalAscentSizeBeasts.Tonguing > 0) move = Vector3.zero;
                else move = new Vector3(move.x, Mathf.Min(move.y, 0f), move.z) * FinalAscentSizeBeasts.Drag;
            }
            else if (small > 0f)
            {
                move = move * Mathf.Lerp(1f, FinalAscentSizeBeasts.Fling, small);
                FinalAscentSizeBeasts.Soft(__instance, 8f);
            }
            return;
        }
        // a grown body's own blast push is cut to a third
        if (big > 0f && FinalAscentMegaRules.Blasting > 0) move = move * Mathf.Lerp(1f, 1f / 3f, big);
    }
}
// knockdowns: a blast does not knock shrunk or grown bodies over, bites and spider grabs do not knock grown ones over
[HarmonyPatch]
internal static class FinalAscentSizeTumble
{
    private static MethodBase TargetMethod() => AccessTools.Method(typeof(Character), "Fall");

    private static bool Prefix(Character __instance)
    {
        if (!FinalAscentSizeBody.Any) return true;
        bool small = FinalAscentSizeBeasts.Small(__instance);
        bool large = FinalAscentSizeBeasts.Large(__instance);
        // Returning false skips the knockdown for a blast on any resized body.
        if (FinalAscentSizeBeasts.Puffing > 0 && (small || large)) return false;
        if ((FinalAscentSizeBeasts.Biting > 0 || FinalAscentSizeBeasts.Grabbing > 0) && large) return false;
        return true;
    }
}
// beetles do not target a shrunk body
[HarmonyPatch(typeof(Beetle), "TargetValid")]
internal static class FinalAscentSizeMobEyes
{
    private static void Postfix(Character target, ref bool __result)
    {
        if (__result && FinalAscentSizeBeasts.Small(target)) __result = false;
    }
}
// beetle attacks do not hit a grown body
[HarmonyPatch(typeof(Beetle), "InflictAttack")]
internal static class FinalAscentSizeBeetle
{
    private static bool Prefix(Character character) => !FinalAscentSizeBeasts.Large(character);
}

// mushroom zombies do not target a shrunk body
[HarmonyPatch(typeof(MushroomZombie), "TargetIsValid")]
internal static class FinalAscentSizeZombieEyes
{
    private static void Postfix(Character target, ref bool __result)
    {
        if (__result && FinalAscentSizeBeasts.Small(target)) __result = false;
    }
}
// a mushroom zombie's bite misses a shrunk body
[HarmonyPatch(typeof(MushroomZombieBiteCollider), "OnTriggerEnter")]
internal static class FinalAscentSizeBite
{
    private static bool Prefix(Collider other)
    {
        FinalAscentSizeBeasts.Biting++;
        // The count is raised before the check, and the finalizer lowers it whether the bite runs
        // or not. A collider with no character lets the bite run.
        return other == null || !CharacterRagdoll.TryGetCharacterFromCollider(other, out var character)
               || !FinalAscentSizeBeasts.Small(character);
    }

    private static Exception Finalizer(Exception __exception)
    {
        FinalAscentSizeBeasts.Biting--;
        return __exception;
    }
}

// a grown body takes half the injury from a bite
[HarmonyPatch(typeof(CharacterAfflictions), "AddStatus")]
internal static class FinalAscentSizeBiteHalf
{
    private static void Prefix(CharacterAfflictions __instance, CharacterAfflictions.STATUSTYPE statusType, ref float amount)
    {
        // Only injury added during a bite is halved; other statuses pass through unchanged.
        if (FinalAscentSizeBeasts.Biting > 0 && statusType == CharacterAfflictions.STATUSTYPE.Injury
            && FinalAscentSizeBeasts.Large(__instance.character)) amount *= 0.5f;
    }
}

// spider grab: a shrunk body gets more web, a grown body has the web taken off again and gets back up
[HarmonyPatch(typeof(Spider), "RPCA_GrabCharacter")]
internal static class FinalAscentSizeSpider
{
    private static void Prefix() => FinalAscentSizeBeasts.Grabbing++;

    private static Exception Finalizer(Exception __exception)
    {
        FinalAscentSizeBeasts.Grabbing--;
        return __exception;
    }

    /// <summary>
    /// The postfix runs after the grab, so it adds web on top of, or takes web away from, what the
    /// grab applied.
    /// </summary>
    private static void Postfix(PhotonView characterView)
    {
        if (characterView == null) return;
        Character caught = characterView.GetComponent<Character>();
        if (caught == null || caught.refs == null || caught.refs.afflictions == null) return;
        if (FinalAscentSizeBeasts.Small(caught))
        {
            caught.refs.afflictions.AddStatus(CharacterAfflictions.STATUSTYPE.Web, 1f, true, true, true, false, false);
        }
        else if (FinalAscentSizeBeasts.Large(caught))
        {
            caught.refs.afflictions.SubtractStatus(CharacterAfflictions.STATUSTYPE.Web, 1f, true, false);
            FinalAscentRpcCompat.UnFall(caught);
        }
    }
}

// marks the tornado's pull and capture updates
[HarmonyPatch]
internal static class FinalAscentSizeTwister
{
    private static IEnumerable<MethodBase> TargetMethods()
    {
        yield return AccessTools.Method(typeof(Tornado), "AttractCharacters");
        yield return AccessTools.Method(typeof(Tornado), "CapturedCharacter");
    }

    /// <summary>
    /// One prefix serves both targets, so capture and pull updates share one counter.
    /// </summary>
    private static void Prefix() => FinalAscentSizeBeasts.Twisting++;

    private static Exception Finalizer(Exception __exception)
    {
        FinalAscentSizeBeasts.Twisting--;
        return __exception;
    }
}

// the tornado does not capture a grown body
[HarmonyPatch(typeof(Tornado), "RPCA_CaptureCharacter")]
internal static class FinalAscentSizeTwisterHold
{
    private static bool Prefix(int targetViewID)
    {
        PhotonView view = PhotonView.Find(targetViewID);
        return !FinalAscentSizeBeasts.Large(view != null ? view.GetComponent<Character>() : null);
    }
}

// inside the tornado's updates a grown body counts as stuck
[HarmonyPatch(typeof(Character), "IsStuck")]
internal static class FinalAscentSizeTwisterQuiet
{
    private static void Postfix(Character __instance, ref bool __result)
    {
        // The result is only turned to true, and only while a tornado update is running, so other
        // callers see it unchanged.
        if (!__result && FinalAscentSizeBeasts.Twisting > 0 && FinalAscentSizeBeasts.Large(__instance)) __result = true;
    }
}
// a cactus ball does not stick to a shrunk body
[HarmonyPatch(typeof(CactusBall), "StickToCharacterLocal")]
internal static class FinalAscentSizeCactus
{
    private static bool Prefix(Character character) => !FinalAscentSizeBeasts.Small(character);
}
// marks the frog tongue's update; a NullReferenceException thrown by it is logged once and swallowed
[HarmonyPatch(typeof(FrogTongue), "FixedUpdate")]
internal static class FinalAscentSizeFrog
{
    private static bool _told;

    private static void Prefix() => FinalAscentSizeBeasts.Tonguing++;

    private static Exception Finalizer(Exception __exception)
    {
        FinalAscentSizeBeasts.Tonguing--;
        // Only this one exception type is swallowed. Returning null from a finalizer suppresses
        // it, and any other exception is rethrown.
        if (__exception is NullReferenceException)
        {
            if (!_told)
            {
                _told = true;
                Plugin.Log.LogWarning($"[FinalAscent] Frog tongue: vanilla threw a NullReference" +
                    $" (more are swallowed): {__exception}");
            }
            return null;
        }
        return __exception;
    }
}

[HarmonyPatch(typeof(Character), "AddForceToBodyPart")]
internal static class FinalAscentSizeLimbForce
{
    private static void Prefix(Character __instance, ref Vector3 partForce, ref Vector3 wholeBodyForce)
    {
        // The forces are adjusted only while a tongue or tornado update is running, so limb forces
        // from other sources are left unchanged.
        if (!FinalAscentSizeBody.Any || (FinalAscentSizeBeasts.Tonguing <= 0 && FinalAscentSizeBeasts.Twisting <= 0)) return;
        if (FinalAscentSizeBeasts.Large(__instance))
        {
            // a grown body is not moved by the tongue or the tornado
            partForce = Vector3.zero;
            wholeBodyForce = Vector3.zero;
            return;
        }
        float small = FinalAscentSizeBody.Shrunk(__instance);
        if (small > 0f)
        {
            // At a shrink amount of 1, both forces are tripled and falls are cushioned for 8 s.
            float scale = Mathf.Lerp(1f, FinalAscentSizeBeasts.Fling, small);
            partForce *= scale;
            wholeBodyForce *= scale;
            FinalAscentSizeBeasts.Soft(__instance, 8f);
        }
    }
}
// venus fly trap: a grown body is not bitten, a shrunk body it holds takes the trap's damage once more
[HarmonyPatch(typeof(VenusFlyTrap), "RPC_BitePlayer")]
internal static class FinalAscentSizeFlyTrap
{
    /// <summary>
    /// A grown body skips the original bite, which also means the postfix cannot find it held.
    /// </summary>
    private static bool Prefix(PhotonView characterView) =>
        !FinalAscentSizeBeasts.Large(characterView != null ? characterView.GetComponent<Character>() : null);

    private static void Postfix(VenusFlyTrap __instance, PhotonView characterView)
    {
        Character who = characterView != null ? characterView.GetComponent<Character>() : null;
        // The extra damage is applied only when the trap is actually holding this shrunk body.
        if (who != null && who.refs != null && FinalAscentSizeBeasts.Small(who)
            && Held(__instance) == who)
            who.refs.afflictions.AddStatus((CharacterAfflictions.STATUSTYPE)14, __instance.damage, true, true, true, false, false);
    }

    private static readonly AccessTools.FieldRef<VenusFlyTrap, Character> Held =
        AccessTools.FieldRefAccess<VenusFlyTrap, Character>("_targetPlayer");
}
