using UnityEngine;

namespace TrueFinalAscent;

/// <summary>
/// World-bounds guard for the LOCAL controlled character. A position that is not a number
/// or lies outside the world brings the character back to the last safe ground spot of the
/// current stage, otherwise to the stage's campfire (or a teammate). A body moving faster
/// than any designed motion is stopped. Checked every 0.25 s.
/// </summary>
internal static class FinalAscentWorldGuard
{
    private const string Tag = "[FinalAscent]";

    /// <summary>Sanity comparison only - NOT a gameplay limit.</summary>
    private const float Reach = 20000f;

    /// <summary>Margin added to the furthest chain position.</summary>
    private const float ChainMargin = 5000f;

    /// <summary>Own-body speed (m/s) above which the body counts as derailed.</summary>
    private const float Fastest = 300f;

    /// <summary>Interval between checks.</summary>
    private const float Every = 0.25f;

    /// <summary>After a rescue the guard leaves the body alone while the new state settles.</summary>
    private const float Settle = 3f;

    private static float _nextAt;
    private static Vector3 _safe;
    private static Character _safeFor;
    private static int _safeStage = int.MinValue;
    private static int _fastSeen;
    private static float _rescuedAt = -10f;

    /// <summary>True for a finite position within the world bounds.</summary>
    internal static bool Plausible(Vector3 p)
    {
        // NaN and infinity are checked first, since sqrMagnitude of such a vector would be NaN or
        // infinite and make the comparisons below wrong.
        if (float.IsNaN(p.x) || float.IsNaN(p.y) || float.IsNaN(p.z)
            || float.IsInfinity(p.x) || float.IsInfinity(p.y) || float.IsInfinity(p.z))
            return false;
        float sqr = p.sqrMagnitude;
        // Inside 20000 m is always plausible, whatever the chain layout.
        if (sqr < Reach * Reach) return true;

        // Chain stages sit far from the origin: there the bound follows the furthest chain
        // offset or exit plus a fixed margin.
        if (!FinalAscentBuilder.ChainBuild) return false;
        float chainReach = ChainReach();
        return sqr < chainReach * chainReach;
    }

    private static float ChainReach()
    {
        // Reach is the furthest of peak offset and each instance's exit and offset, plus 5000 m.
        float max = FinalAscentChain.PeakOffset.magnitude;
        var ch = FinalAscentChain.Instances;
        for (int i = 0; i < ch.Count; i++)
            max = Mathf.Max(max, Mathf.Max(ch[i].Exit.magnitude, ch[i].Offset.magnitude));
        return max + ChainMargin;
    }

    /// <summary>
    /// Called every frame, checks every 0.25 s: remembers grounded positions as safe spots,
    /// stops a body that was too fast on two consecutive checks, and brings a character
    /// outside the world back.
    /// </summary>
    internal static void Frame()
    {
        // Unscaled time, so the check rate stays the same at any time scale.
        if (Time.unscaledTime < _nextAt) return;
        _nextAt = Time.unscaledTime + Every;

        var me = Character.localCharacter;
        if (!FinalAscent.Active || !FinalAscentPlace.InRun() || FinalAscentBuilder.Building
                || me == null || me.data == null || me.refs == null || me.refs.ragdoll == null
                || me.data.dead)
            return;
        // A new local character drops the old safe spot, since _safe belonged to the previous
        // body.
        if (me != _safeFor) { _safeFor = me; _safeStage = int.MinValue; }
        if (me.warping || FinalAscentSoftLanding.Busy || Time.unscaledTime - _rescuedAt < Settle)
            return;

        var ball = FinalAscentBallBody.Local;
        var bp = me.Center;
        bool badPos = !Plausible(bp) || (ball != null && !Plausible(ball.Middle));

        float fastest = Mathf.Max(MaxBodySpeed(me), ball != null ? ball.Velocity.magnitude : 0f);
        // Written as !(fastest > Fastest) so a NaN speed still falls through to the rescue path.
        if (!badPos && !(fastest > Fastest))
        {
            _fastSeen = 0;
            // Only grounded or climbing positions become safe spots, and each is tagged with its
            // stage.
            if (me.data.isGrounded || me.data.isClimbing) { _safe = bp; _safeStage = FinalAscentRoom.Stage; }
            return;
        }
        // Speed alone needs two consecutive fast samples before acting.
        if (!badPos && ++_fastSeen < 2) return;
        _fastSeen = 0;

        // Set before any return, so even a speed stop starts the 3 s settle window.
        _rescuedAt = Time.unscaledTime;
        me.refs.ragdoll.HaltBodyVelocity(false);
        ball?.Calm();
        if (!badPos)
        {
            Plugin.Log.LogWarning($"{Tag} World guard: own character derailed at {fastest:0} m/s - stopped at " +
                                  $"({bp.x:F0} / {bp.y:F0} / {bp.z:F0}).");
            return;
        }
        Back(me, bp);
    }

    private static float MaxBodySpeed(Character me)
    {
        float max = 0f;
        foreach (var p in me.refs.ragdoll.partList)
        {
            var rb = p != null ? p.Rig : null;
            if (rb == null || rb.isKinematic) continue;
            float s = rb.linearVelocity.magnitude;
            // A NaN speed counts as infinite, so the speed check still catches it.
            if (float.IsNaN(s)) return float.PositiveInfinity;
            if (s > max) max = s;
        }
        return max;
    }

    private static void Back(Character me, Vector3 at)
    {
        int stage = FinalAscentRoom.Stage;
        Vector3? target = null;
        string reason;
        // The safe spot counts only for the current stage, when plausible and outside the overrun
        // start camp.
        if (_safeStage == stage && Plausible(_safe) && !FinalAscentStartCamp.Overrun(_safe))
        {
            target = _safe;
            reason = "last safe spot";
        }
        else
        {
            // Beside the stage's entry camp, on stage 0 the start spot, then beside the
            // stage campfire, then a teammate.
            target = FinalAscentSoftLanding.BesideFire(FinalAscentSegments.EntryCampOfStage(stage))
                     ?? (stage > 0 ? null : FinalAscentStartCamp.StartSpot())
                     ?? FinalAscentSoftLanding.BesideFire(FinalAscentSegments.CampOfStage(stage))
                     ?? FinalAscentSoftLanding.NearestMate(me);
            reason = "stage campfire";
        }

        // The fallback itself is checked, so a target outside the world is never warped to.
        if (target == null || !Plausible(target.Value))
        {
            Plugin.Log.LogError($"{Tag} World guard: own character outside the world ({at.x:F0} / {at.y:F0} / {at.z:F0}), " +
                                "but no target found to bring it back.");
            return;
        }

        Vector3 there = target.Value + Vector3.up * 1f;
        Plugin.Log.LogWarning($"{Tag} World guard: own character outside the world ({at.x:F0} / {at.y:F0} / {at.z:F0}) - back to the " +
                              $"{reason} ({there.x:F0} / {there.y:F0} / {there.z:F0}).");
        // Bodies with NaN positions are reseated directly before warping.
        if (!Plausible(at)) Unscramble(me, there);
        // Fall timers are cleared so the rescue is not judged a fall on landing.
        if (me.data != null) { me.data.fallSeconds = 0f; me.data.sinceGrounded = 0f; }
        // Vanilla's own warp, sent through the network.
        if (me.photonView != null)
            me.photonView.RPC("WarpPlayerRPC", Photon.Pun.RpcTarget.All, there, false);

        FinalAscentPuppetReset.Request("World guard");
    }

    /// <summary>For unreadable (NaN) positions: reseats every body transform at the target.</summary>
    private static void Unscramble(Character me, Vector3 there)
    {
        if (float.IsNaN(me.Center.x) || float.IsNaN(me.Center.y) || float.IsNaN(me.Center.z))
        {
            foreach (var p in me.refs.ragdoll.partList)
            {
                if (p == null || p.Rig == null) continue;
                p.Rig.position = there;
                p.Rig.transform.position = there;
            }
            // Syncing moves transforms into physics now, before the warp RPC reads them.
            Physics.SyncTransforms();
        }
    }
}
