using System;
using System.Collections;
using System.Collections.Generic;
using Photon.Pun;
using UnityEngine;
using Zorro.Core;

namespace TrueFinalAscent;

/// <summary>
/// Puts a rejoining character down gently at the right place:
///
///   1. Relocate to the saved position when the roster entry belongs to the running stage,
///      otherwise to this stage's entry campfire (or a fallback).
///   2. Freeze every body part slightly lifted while the mountain under them is still
///      being built, then release it on the ground.
/// </summary>
internal static class FinalAscentSoftLanding
{
    private const string Tag = "[FinalAscent]";
    private const float Lift = 0.5f;
    private static Coroutine _running;
    private static bool _holding;
    private static List<Rigidbody> _frozen;
    private static List<RigidbodyConstraints> _frozenBefore;

    /// <summary>True while the rejoin hold is running.</summary>
    internal static bool Busy => _holding;

    internal static void Begin()
    {
        if (Plugin.Instance == null) return;

        // A fresh run (not joined late, group still on stage 0) has nothing to put back.
        bool haveEntry = FinalAscentRoster.TryReadOwn(out _, out _, out _);
        int group = FinalAscentRoom.Stage;
        if (!FinalAscentRoom.JoinedLate && group <= 0)
        {
            Plugin.Log.LogInfo($"{Tag} Fresh start (stage {group}, entry " +
                               (haveEntry ? "present" : "missing") + ") - there is nothing to put back.");
            // A hold left over from an earlier rejoin is cancelled, so a fresh start never
            // inherits its freeze or its Busy flag.
            if (_running != null) { Plugin.Instance!.StopCoroutine(_running); _running = null; }
            Unfreeze();
            _holding = false;
            FinalAscentParking.Apply(FinalAscentSegments.CurrentStage, "run start");
            return;
        }
        Plugin.Log.LogInfo($"{Tag} Rejoin detected: entry " + (haveEntry ? "present" : "missing") + ", " +
                           $"group stage {group}, joined late {FinalAscentRoom.JoinedLate}.");

        if (_running != null) Plugin.Instance!.StopCoroutine(_running);
        Unfreeze();
        // Any earlier hold is stopped first, so only one hold ever runs and _running always names
        // the live one.
        _running = Plugin.Instance!.StartCoroutine(Hold());
    }

    /// <summary>Gives the parts frozen by a stopped hold their own constraints back.</summary>
    private static void Unfreeze()
    {
        if (_frozen == null || _frozenBefore == null) { _frozen = null; _frozenBefore = null; return; }
        for (int i = 0; i < _frozen.Count && i < _frozenBefore.Count; i++)
            if (_frozen[i] != null) _frozen[i].constraints = _frozenBefore[i];
        _frozen = null;
        _frozenBefore = null;
    }

    /// <summary>
    /// A random point 1.75-2.5 m from the fire, dropped onto the terrain; the fire itself
    /// when no ground is found there.
    /// </summary>
    internal static Vector3? BesideFire(Vector3? fire)
    {
        if (fire == null) return null;
        Vector2 dir = UnityEngine.Random.insideUnitCircle.normalized;
        Vector3 dir3 = new Vector3(dir.x, 0f, dir.y);
        float dist = UnityEngine.Random.Range(1.75f, 2.5f);
        Vector3 target = fire.Value + dir3 * dist;
        if (Physics.Raycast(target + Vector3.up * 8f, Vector3.down, out RaycastHit ground,
                            20f, HelperFunctions.terrainMapMask, QueryTriggerInteraction.Ignore))
            return ground.point + Vector3.up * 0.2f;
        return fire;
    }

    /// <summary>The position of the first living, conscious teammate.</summary>
    internal static Vector3? NearestMate(Character me)
    {
        foreach (Character ch in Character.AllCharacters)
        {
            if (ch == null || ch == me || ch.isBot || ch.data == null
                    || ch.data.dead || ch.data.fullyPassedOut) continue;
            return ch.Center;
        }
        return null;
    }

    private static IEnumerator Hold()
    {
        _holding = true;
        IEnumerator body = HoldBody();
        try
        {
            // The body is stepped by hand inside try/finally, so Busy drops back to false on every
            // exit, including yield break and a stop from outside.
            while (body.MoveNext())
                yield return body.Current;
        }
        finally { _holding = false; _running = null; }
    }

    private static IEnumerator HoldBody()
    {
        bool known = FinalAscentRoster.TryReadOwn(out Vector3 saved, out bool unconscious, out int savedStage);
        // The own entry is read before Unlatch; from here on only these local copies are used.
        FinalAscentRoster.Unlatch();
        if (known && !FinalAscentWorldGuard.Plausible(saved))
        {
            // A saved position outside the world is not trusted.
            Plugin.Log.LogWarning($"{Tag} Saved position ({saved.x:F0} / {saved.y:F0} / {saved.z:F0}) is outside the world - " +
                                  "discarded, going to the stage campfire.");
            known = false;
        }

        // Allows up to 60 s of frames for the local character to appear; deltaTime scales with
        // time scale.
        float patience = 60f;
        while (patience > 0f && Character.localCharacter == null)
        {
            patience -= Time.deltaTime;
            yield return null;
        }
        Character me = Character.localCharacter;
        if (me == null)
        {
            Plugin.Log.LogError($"{Tag} REJOIN FAILED: after 60s there is no local character. The position could NOT be set.");
            _running = null;
            yield break;
        }

        // Wait at least half a second and until the join warp has ended (at most 5 s).
        float settle = 0f;
        // At least 0.5 s and at most 5 s, even when the warp never ends.
        while (me != null && (settle < 0.5f || me.warping) && settle < 5f)
        {
            settle += Time.deltaTime;
            yield return null;
        }
        if (me == null) { _running = null; yield break; }

        if (known && unconscious)
            Plugin.Log.LogInfo($"{Tag} According to the roster this player was knocked out when the session ended - relocated to their spot, but not revived.");

        // Target selection:
        //   - entry from THIS stage -> the saved position (on stage 0 the start spot when
        //     the saved spot is overrun);
        //   - stage 0 and spawned inside the overrun start camp -> the start spot;
        //   - any later stage -> beside the stage's entry campfire, then its campfire, then
        //     the saved position, then a teammate.
        int standing = FinalAscentRoom.Stage;
        Vector3? target = null;
        string reason = null;
        if (known && savedStage == standing)
        {
            target = saved;
            reason = $"saved position (stage {savedStage} still running)";
            // On stage 0 a saved spot inside the overrun start camp is swapped for the start spot,
            // keeping the saved spot when none exists.
            if (standing <= 0 && FinalAscentStartCamp.Overrun(saved))
            {
                target = FinalAscentStartCamp.StartSpot() ?? saved;
                reason = "above the ghosts of the Nadir start (saved spot overrun)";
            }
        }
        else if (standing <= 0 && FinalAscentStartCamp.Overrun(me.Center))
        {
            target = FinalAscentStartCamp.StartSpot();
            reason = "above the ghosts of the Nadir start (spawned in them)";
        }
        else if (standing > 0)
        {
            target = BesideFire(FinalAscentSegments.EntryCampOfStage(standing));
            reason = known
                ? $"start of stage {standing} (saved stage {savedStage} is over)"
                : $"start of stage {standing} (no roster entry)";
            if (target == null)
            {
                target = BesideFire(FinalAscentSegments.CampOfStage(standing));
                reason = $"campfire of stage {standing} - the start could not be found";
            }
            // No campfire found -> at least somewhere near the group.
            if (target == null && known)
            {
                target = saved;
                reason = $"saved position from stage {savedStage} - no campfire found for the current " +
                         $"stage {standing}";
            }
            if (target == null)
            {
                target = NearestMate(me);
                reason = "spot of a teammate - nothing found for this stage";
            }
        }
        // Only logged for stages past 0; on stage 0 a missing target is expected.
        if (target == null && standing > 0)
            Plugin.Log.LogError($"{Tag} REJOIN WITHOUT TARGET: stage {standing}, entry " +
                $"{(known ? "present" : "missing")} - NO place could be determined. The player stays where vanilla put them.");

        // Late ghost ruling: not for an entry from this stage or a restored room; waits up to
        // 3 s for the ruling and ends the hold when the player becomes a late ghost.
        if (FinalAscentLateGhost.Applies && !FinalAscentContinue.RoomRestored
            && !(known && savedStage == standing)
            && (target != null || me.data == null || !me.data.dead))
        {
            settle = 0f;
            while (me != null && !FinalAscentLateGhost.Ruled && settle < 3f)
            {
                // Unscaled time, so a paused or slowed time scale cannot stretch the 3 s wait.
                settle += Time.unscaledDeltaTime;
                yield return null;
            }
            if (me == null) yield break;
            // Without a target the ruling is given the current centre.
            if (FinalAscentLateGhost.Decide(me, target ?? me.Center, standing))
            {
                FinalAscentLateGhost.Enter(me);
                yield break;
            }
        }

        // Without a PhotonView only the local transform moves and no other client is told.
        if (target != null && me.photonView == null)
        {
            Plugin.Log.LogWarning($"{Tag} Rejoiner has no photonView - relocated without a network call.");
            me.transform.position = target.Value + Vector3.up * 1f;
        }

        // A target within 3 m of the centre is not warped to; the hold below still runs.
        if (target != null && me.photonView != null && Vector3.Distance(me.Center, target.Value) > 3f)
        {
            // Lands 1 m above the target so the body does not start inside the ground.
            Vector3 landingSpot = target.Value + Vector3.up * 1f;
            Plugin.Log.LogInfo($"{Tag} Rejoiner is being relocated: {reason} " +
                               $"({landingSpot.x:F0} / {landingSpot.y:F0} / {landingSpot.z:F0}).");
            try
            {
                // Relocation goes through the network so every client sees the new position.
                if (me.data != null && me.data.dead && !FinalAscentContinue.RoomRestored)
                {
                    // Spawned as a ghost: revive at the target when the roster says awake
                    // (or, without an entry, when the run is past stage 0).
                    if (known ? !unconscious : standing > 0)
                    {
                        Plugin.Log.LogWarning($"{Tag} Vanilla spawned this player as a ghost, but the roster " +
                                              "says AWAKE - revived at the target.");
                        me.photonView.RPC("RPCA_ReviveAtPosition", RpcTarget.All, landingSpot, false, -1);
                    }
                    else
                    {
                        me.photonView.RPC("WarpPlayerRPC", RpcTarget.All, landingSpot, false);
                    }
                }
                else
                {
                    me.photonView.RPC("WarpPlayerRPC", RpcTarget.All, landingSpot, false);
                }
            }
            catch (Exception e) { Plugin.Log.LogWarning($"{Tag} Relocation failed: {e.Message}"); }

            // Let physics process the move, then wait for the warp to end.
            yield return new WaitForFixedUpdate();
            settle = 0f;
            // Counted in fixed steps, so at most about 5 s of physics time.
            while (me != null && me.warping && settle < 5f)
            {
                settle += Time.fixedDeltaTime;
                yield return new WaitForFixedUpdate();
            }
            if (me == null) { _running = null; yield break; }
        }

        // ---- hold down ------------------------------------------------------------------
        // Every non-kinematic body part is lifted slightly and frozen until the mountain
        // under the character is reported done.
        var bodies = new List<Rigidbody>();
        // Kinematic parts are skipped: constraints and velocity do nothing on them, and a ghost or
        // rigid puppet ends with an empty list.
        if (me.refs != null && me.refs.ragdoll != null && me.refs.ragdoll.partList != null)
            foreach (var part in me.refs.ragdoll.partList)
                if (part != null && part.Rig != null && !part.Rig.isKinematic)
                    bodies.Add(part.Rig);

        if (bodies.Count == 0)
        {
            Plugin.Log.LogInfo($"{Tag} Nothing to hold (ghost or rigid puppet) - relocated anyway.");
            _running = null; yield break;
        }

        // before[i] lines up with bodies[i], so each part gets back its own constraints on
        // release.
        var before = new List<RigidbodyConstraints>(bodies.Count);
        foreach (var rb in bodies)
        {
            rb.position += Vector3.up * Lift;
            rb.linearVelocity = Vector3.zero;
            rb.angularVelocity = Vector3.zero;
            before.Add(rb.constraints);
            rb.constraints = RigidbodyConstraints.FreezePosition |
                             RigidbodyConstraints.FreezeRotation;
        }
        _frozen = bodies;
        _frozenBefore = before;
        // an already held item is lifted with it
        CarryHeld(me, Vector3.up * Lift);
        Plugin.Log.LogInfo($"{Tag} Character raised by {Lift:F1} and frozen " +
                           $"({bodies.Count} body parts) - until the mountain is reported done.");

        // Hold until the builder reports done plus a 0.75 s cool-off, at most 10 s; fall
        // time is kept at zero meanwhile.
        float sinceDone = -1f;
        float held = 0f;
        while (held < 10f)
        {
            // Done alone is not enough; a build running again holds the release back until it
            // stops.
            if (FinalAscentBuilder.Done && !FinalAscentBuilder.Building && sinceDone < 0f)
                sinceDone = 0f;           // the build reported done: start the cool-off
            // The release comes 0.75 s after done, or when held reaches 10 s, whichever is first.
            if (sinceDone >= 0.75f) break;
            // Kept at zero each step so the frozen time does not count as falling time or cause
            // fall damage on release.
            if (me.data != null) { me.data.fallSeconds = 0f; me.data.sinceGrounded = 0f; }
            yield return new WaitForFixedUpdate();
            held += Time.fixedDeltaTime;
            if (sinceDone >= 0f) sinceDone += Time.fixedDeltaTime;
        }
        if (me == null)
        {
            Plugin.Log.LogInfo($"{Tag} The late joiner left during the freeze - nothing to release.");
            yield break;
        }

        // When the ground lies more than 1.2 m below the character, lower the bodies to
        // 1 m above it before releasing.
        if (Physics.Raycast(me.Center + Vector3.up * 0.5f, Vector3.down, out RaycastHit floor,
                            30f, HelperFunctions.terrainMapMask, QueryTriggerInteraction.Ignore))
        {
            // Example: centre 3.5 m above the floor gives a shift of 2.5 m down, leaving it 1 m
            // above.
            float remaining = me.Center.y - floor.point.y;
            if (remaining > 1.2f)
            {
                Vector3 shift = Vector3.down * (remaining - 1f);
                foreach (var rb in bodies)
                    if (rb != null) rb.position += shift;
                CarryHeld(me, shift);
                Plugin.Detail($"{Tag} Lowered by {remaining - 1f:F1} before release.");
            }
        }
        if (me.data != null) { me.data.fallSeconds = 0f; me.data.sinceGrounded = 0f; }

        // The index stays in step with before even when a destroyed part is skipped.
        for (int i = 0; i < bodies.Count; i++)
        {
            var rb = bodies[i];
            if (rb == null) continue;
            rb.constraints = i < before.Count ? before[i] : RigidbodyConstraints.None;
            rb.linearVelocity = Vector3.zero;
            rb.angularVelocity = Vector3.zero;
        }
        Plugin.Log.LogInfo($"{Tag} Character released after {held:F1}s of freeze" +
                           (held >= 10f ? " (maximum duration reached)." : "."));
        // Cleared before the reset request, so a new Begin started from the reset does not stop
        // this routine.
        _running = null;
        _frozen = null;
        _frozenBefore = null;

        // Team-wide puppet reset after the freeze.
        FinalAscentPuppetReset.Request("Late joiner set down");
    }

    /// <summary>Moves a held item's Rigidbody along when the bodies are repositioned.</summary>
    private static void CarryHeld(Character me, Vector3 shift)
    {
        Item held = me != null && me.data != null ? me.data.currentItem : null;
        if (held == null || held.rig == null) return;
        if (held.rig.isKinematic)
            held.rig.transform.position += shift;
        else
        {
            held.rig.position += shift;
            held.rig.linearVelocity = Vector3.zero;
            held.rig.angularVelocity = Vector3.zero;
        }
    }
}

/// <summary>
/// Brings every copy of the own character back into its body after a freeze or rescue:
/// the owner broadcasts the reset, each machine settles its own local copy. Trigger via
/// <see cref="Request"/>: the sender waits until its own character is out of any warp and
/// the builder is idle before asking.
/// </summary>
internal static class FinalAscentPuppetReset
{
    private const string Tag = "[FinalAscent]";
    private const int SnapSteps = 12;           // physics frames of snapping to the animation

    private static Coroutine _asking;
    private static string _why;

    /// <summary>Queues a team-wide puppet reset; multiple requests collapse into one.</summary>
    internal static void Request(string why)
    {
        if (Plugin.Instance == null) return;
        _why = why;
        // A running Ask takes the newest reason; the reason is read after the wait, so the last
        // caller's reason is logged.
        if (_asking != null) return;
        _asking = Plugin.Instance!.StartCoroutine(Ask());
    }

    private static IEnumerator Ask()
    {
        float patience = 30f;
                // Gives up after 30 s of unscaled time and broadcasts anyway, even when still
                // warping or building.
                while (patience > 0f)
        {
            var me = Character.localCharacter;
            if (me != null && !me.warping && !FinalAscentBuilder.Building) break;
            patience -= Time.unscaledDeltaTime;
            yield return null;
        }
        // a few physics frames of quiet before the broadcast
        yield return new WaitForFixedUpdate();
        yield return new WaitForFixedUpdate();
        // Cleared before the broadcast, so a request made from here on starts a new Ask.
        _asking = null;

        Character own = Character.localCharacter;
        if (own == null || own.photonView == null || own.data == null)
        {
            Plugin.Log.LogWarning($"{Tag} Puppet should be reset ({_why}), but there is no own character with a photonView.");
            yield break;
        }
        // Nothing is broadcast for a dead owner.
        if (own.data.dead) yield break;         // ghosts are never puppets

        Plugin.Log.LogInfo($"{Tag} Puppet is being reset on all machines ({_why}).");
        try { own.photonView.RPC("RPC_FinalAscentPuppetReset", RpcTarget.All); }
        catch (Exception e) { Plugin.Log.LogWarning($"{Tag} Reset call failed: {e.Message}"); }
    }

    /// <summary>
    /// Receiver side (owner included): waits for any warp to end, removes stray fixed
    /// joints, waits up to 10 s for the character to be fully conscious with ragdoll control,
    /// then snaps the ragdoll to its animation. The owner finally redraws its held item.
    /// </summary>
    internal static void Settle(Character who)
    {
        if (who == null || !who.isActiveAndEnabled) return;
        // Runs on the character itself, so the routine stops when that character is disabled or
        // destroyed.
        who.StartCoroutine(SettleRoutine(who));
    }

    private static IEnumerator SettleRoutine(Character who)
    {
        // Let any ongoing warp end first.
        float wait = 5f;
        while (who != null && who.warping && wait > 0f) { wait -= Time.deltaTime; yield return null; }
        if (who == null || who.data == null || who.refs == null || who.refs.ragdoll == null
                || who.refs.ragdoll.partList == null || who.data.dead) yield break;

        // Joints are removed before the wait, even when the posture is not snapped later.
        int loose = DropStrayJoints(who);

        // Only a fully conscious character with ragdoll control is snapped to its animation;
        // wait at most 10 s for that.
        float standUp = 10f;
        while (who != null && who.data != null && !who.data.dead && standUp > 0f
               && (!who.data.fullyConscious
                   || who.data.currentRagdollControll < 0.9f || who.warping))
        {
            standUp -= Time.deltaTime;
            yield return null;
        }
        if (who == null || who.data == null || who.data.dead) yield break;

        bool snapped = false;
        // Checked again because the wait may have ended on its 10 s limit rather than on the
        // condition.
        if (who.data.fullyConscious && who.data.currentRagdollControll >= 0.9f && !who.warping)
        {
            snapped = true;
            for (int i = 0; i < SnapSteps; i++)
            {
                if (who == null || who.warping || who.data.dead) yield break;
                who.refs.ragdoll.SnapToAnimation();
                // HaltBodyVelocity gets IsLocal, so local and remote copies are halted with
                // different settings.
                who.refs.ragdoll.HaltBodyVelocity(who.IsLocal);
                yield return new WaitForFixedUpdate();
            }
        }
        Plugin.Log.LogInfo($"{Tag} Puppet of '{who.characterName}' reset: {loose} orphaned " +
                      "wrist(s) removed, posture " + (snapped ? "set to the animation" : "left as is (lying or not awake)") + ".");
        // Only the owner redraws, since equipping a slot is done from the owner's inventory.
        if (who.IsLocal) yield return Regrip(who);
    }

    /// <summary>
    /// Redraws the held item: unequips it, waits up to 2 s until the hand is empty, then
    /// equips the same slot again. Skipped when the item cannot be swapped right now.
    /// </summary>
    private static IEnumerator Regrip(Character who)
    {
        // refs.items and player must exist before slots are read.
        if (who == null || who.refs.items == null || who.player == null) yield break;
        Item held = who.data.currentItem;
        if (held == null) yield break;
        if (!who.refs.items.currentSelectedSlot.IsSome) yield break;
        byte itemSlot = who.refs.items.currentSelectedSlot.Value;
        // Slot 250 and items that cannot be pocketed, are in use or are held while climbing or
        // stuck are left alone.
        if (itemSlot == 250 || held.UIData == null || !held.UIData.canPocket || held.progress > 0f
            || !who.data.fullyConscious || who.data.isClimbing || who.data.isRopeClimbing
            || who.data.isVineClimbing || who.data.currentStickyItem != null)
        {
            Plugin.Detail($"{Tag} Held item stays as it is - swap not allowed right now.");
            yield break;
        }
        who.refs.items.EquipSlot(Optionable<byte>.None);
        float wait = 2f;
        while (who != null && who.data.currentItem != null && wait > 0f)
        { wait -= Time.deltaTime; yield return null; }
        // If the hand is still full after 2 s the slot is not equipped again.
        if (who == null || who.data.dead || who.data.currentItem != null) yield break;

        ItemSlot slot = who.player.GetItemSlot(itemSlot);
        if (slot != null && !slot.IsEmpty())
        {
            who.refs.items.EquipSlot(Optionable<byte>.Some(itemSlot));
            Plugin.Log.LogInfo($"{Tag} Held item redrawn (slot {itemSlot}).");
        }
    }

    /// <summary>
    /// Removes every FixedJoint on the body parts except the grab joint and joints
    /// connected to the currently held item.
    /// </summary>
    private static int DropStrayJoints(Character who)
    {
        int removed = 0;
        Rigidbody held = who.data.currentItem != null ? who.data.currentItem.rig : null;
        foreach (Bodypart part in who.refs.ragdoll.partList)
        {
            if (part == null || part.Rig == null) continue;
            FixedJoint[] joints = part.Rig.GetComponents<FixedJoint>();
            foreach (var joint in joints)
            {
                // The grab joint and the held item's joint are kept; removing them would drop a
                // grab or the item.
                if (joint == null || joint == who.data.grabJoint) continue;
                if (held != null && joint.connectedBody == held) continue;
                UnityEngine.Object.Destroy(joint);
                removed++;
            }
        }
        return removed;
    }
}

/// <summary>
/// RPC receiver for the puppet reset, added next to each character's PhotonView.
/// </summary>
public class FinalAscentPuppetSync : MonoBehaviour
{
    [PunRPC]
    public void RPC_FinalAscentPuppetReset()
        => FinalAscentPuppetReset.Settle(GetComponent<Character>());
}

[HarmonyLib.HarmonyPatch(typeof(Character), "Awake")]
internal static class FinalAscentPuppetAttach
{
    private static void Postfix(Character __instance)
    {
        // once per PhotonView
        var view = __instance.GetComponentInParent<Photon.Pun.PhotonView>();
        if (view == null || view.GetComponent<FinalAscentPuppetSync>() != null) return;
        view.gameObject.AddComponent<FinalAscentPuppetSync>();
        // PUN caches RPC receivers per view, so a component added later needs the cache refreshed
        // before it can receive calls.
        view.RefreshRpcMonoBehaviourCache();
    }
}
