/*
 * Runs every frame for the local character, from a Character.Update postfix, and handles two
 * cases: endless free fall during a chain run, and a drop off the starting island. Whenever the
 * character changes, the run conditions fail or the body stops sinking fast, the fall timer
 * resets. The start rescue is checked first; it warps the player back to the start spot. After 20
 * s of uninterrupted fast descent, a check runs every 0.5 s. If no solid ground or water lies
 * below, down to y -5000, it adds injury. The tick wrapper logs only the first exception.
 */
using System;
using HarmonyLib;
using Photon.Pun;
using UnityEngine;

namespace TrueFinalAscent;

internal static class FinalAscentVoidFall
{
    private const string Tag = "[FinalAscent]";
    private const float FreeFall = 20f;
    private const float Sinking = 6f;
    private const float Bottom = -5000f;
    private const float Radius = 1f;
    private const float Every = 0.5f;
    private const float Injury = 2f;
    private const float StartDrop = 15f;
    private const float StartFog = 0.6f;
    private const float StartSettle = 3f;

    private static readonly int SolidMask = LayerMask.GetMask("Terrain", "Map", "Default");
    private static readonly RaycastHit[] Hits = new RaycastHit[128];

    private static Character _for;
    private static float _falling;
    private static float _nextCheck;
    private static bool _told;
    /// <summary>
    /// Starts 10 s in the past so the 3 s settle window never blocks the first rescue.
    /// </summary>
    private static float _rescuedAt = -10f;

    private static void Reset()
    {
        _falling = 0f;
        _nextCheck = 0f;
        _told = false;
    }

    internal static void Frame(Character me)
    {
        if (me != _for)
        {
            _for = me;
            Reset();
        }

        if (!FinalAscent.Active || !FinalAscentBuilder.ChainBuild || FinalAscentBuilder.Building || !FinalAscentPlace.InRun() || Peak.VoidBiome.VoidBiomeActive || me.data == null || me.refs == null)
        {
            Reset();
            return;
        }

        CharacterData data = me.data;
        FinalAscentBallBody ball = FinalAscentBallBody.Local;
        if (StartRescue(me, ball))
        {
            Reset();
            return;
        }

        Vector3 velocity = ball != null ? ball.Velocity : data.avarageVelocity;
        // The sink threshold shrinks with body size, e.g. Shrunk 0 needs a downward speed above 6,
        // and Shrunk 1 above 0.9.
        float sinking = Sinking * Mathf.Lerp(1f, 0.15f, FinalAscentSizeBody.Shrunk(me));
        if (data.dead || data.passedOut || data.fullyPassedOut || data.isGrounded || data.isClimbingAnything || data.isCarried
            || data.carrier != null || data.carrierCondor != null || data.launchedByCannon || data.isKinecmatic || me.warping
            || FinalAscentSoftLanding.Busy || (me.refs.balloons != null && me.refs.balloons.currentBalloonCount > 0) || !(velocity.y < -sinking))
        {
            Reset();
            return;
        }

        // Fall time uses scaled deltaTime, while check spacing uses unscaled time.
        _falling += Time.deltaTime;
        if (_falling < FreeFall || Time.unscaledTime < _nextCheck)
        {
            return;
        }
        _nextCheck = Time.unscaledTime + Every;

        Vector3 at = ball != null ? ball.Middle : me.Center;
        // These cases return without Reset, so the fall timer keeps running and the check repeats
        // 0.5 s later.
        if (me.refs.afflictions == null || me.refs.afflictions.shouldPassOut || !FinalAscentWorldGuard.Plausible(at) || Caught(at))
        {
            return;
        }
        // Injury is added on every check that still finds nothing below, not just once per fall.
        Fall(me, at);
    }

    /// <summary>
    /// Returns true when it warped the player back, and Frame then skips the void-fall check.
    /// Nothing triggers during the 3 s after a rescue, on a stage above 0, or while the player lies
    /// passed out on the ground.
    /// </summary>
    private static bool StartRescue(Character me, FinalAscentBallBody ball)
    {
        CharacterData data = me.data;
        if (!FinalAscentStartCamp.Active || !FinalAscentStartCamp.NadirStart || FinalAscentRoom.Stage > 0 || data.dead || me.warping
            || FinalAscentSoftLanding.Busy || Time.unscaledTime - _rescuedAt < StartSettle || me.refs.ragdoll == null || data.isCarried
            || data.carrier != null || data.carrierCondor != null || ((data.passedOut || data.fullyPassedOut) && data.isGrounded))
        {
            return false;
        }

        Vector3 at = ball != null ? ball.Middle : me.Center;
        // The trigger line sits 15 below the anchor. Until the start is released, it is raised to
        // 0.6 below the ghost top if that is higher. For example, anchor 100 and ghost top 90 give
        // max(85, 89.4) = 89.4.
        float line = FinalAscentStartCamp.Anchor.y - StartDrop;
        if (!FinalAscentNadirBlock.StartReleased)
        {
            float ghostTop = FinalAscentNadirBlock.StartGhostTop(out float top) ? top : FinalAscentNadirBlock.StartGhostRest;
            line = Mathf.Max(line, ghostTop - StartFog);
        }
        if (!FinalAscentWorldGuard.Plausible(at) || at.y >= line)
        {
            return false;
        }

        Vector3? spot = FinalAscentStartCamp.StartSpot();
        if (!spot.HasValue || !FinalAscentWorldGuard.Plausible(spot.Value))
        {
            return false;
        }

        _rescuedAt = Time.unscaledTime;
        // The target is one unit above the start spot. The body is calmed and the fall timers are
        // cleared before the warp RPC goes to all clients.
        Vector3 target = spot.Value + Vector3.up * 1f;
        Plugin.Log.LogWarning(Tag + " Nadir start: own character left the island (" + FinalAscentBuilder.Fmt(at) + ", "
            + string.Format("{0:F1} below the anchor, line {1:F1}) - back to {2}.", FinalAscentStartCamp.Anchor.y - at.y, line, FinalAscentBuilder.Fmt(target)));
        me.refs.ragdoll.HaltBodyVelocity(false);
        ball?.Calm();
        me.data.fallSeconds = 0f;
        me.data.sinceGrounded = 0f;
        if (me.photonView != null)
        {
            me.photonView.RPC("WarpPlayerRPC", RpcTarget.All, target, false);
        }
        FinalAscentPuppetReset.Request("Nadir start rescue");
        return true;
    }

    private static void Fall(Character me, Vector3 at)
    {
        // Logs once per fall, because Reset clears _told when the fall ends.
        if (!_told)
        {
            _told = true;
            Plugin.Log.LogWarning(string.Format("{0} Void fall: own character fell freely for {1:F0} s, no ground below ", Tag, _falling)
                + string.Format("{0} down to y {1:F0} - {2:F0} Injury.", FinalAscentBuilder.Fmt(at), Bottom, Injury * 100f));
        }
        me.refs.afflictions.AddStatus(CharacterAfflictions.STATUSTYPE.Injury, Injury, false, true, true, false, false);
    }

    /// <summary>
    /// Casts from 2 below the body to y -5000, e.g. a body at y 100 casts 5098 units. A hit counts
    /// only for a static or kinematic collider that is not part of an Item. Hits beyond the
    /// 128-slot buffer are ignored.
    /// </summary>
    private static bool Caught(Vector3 at)
    {
        Vector3 origin = at + Vector3.down * 2f;
        float depth = origin.y - Bottom;
        // Below the floor there is nothing left to catch the fall, so it counts as uncaught.
        if (depth <= 0f)
        {
            return false;
        }

        int count = Physics.SphereCastNonAlloc(origin, Radius, Vector3.down, Hits, depth, SolidMask, QueryTriggerInteraction.Ignore);
        for (int i = 0; i < count; i++)
        {
            Collider collider = Hits[i].collider;
            if (collider != null && (collider.attachedRigidbody == null || collider.attachedRigidbody.isKinematic) && collider.GetComponentInParent<Item>() == null)
            {
                return true;
            }
        }

        foreach (WaterZone zone in UnityEngine.Object.FindObjectsByType<WaterZone>(FindObjectsSortMode.None))
        {
            Bounds bounds = zone.zoneBounds;
            // A water zone catches the fall when the body is horizontally within it and the zone's
            // top lies between -5000 and the body's height.
            if (at.x >= bounds.min.x && at.x <= bounds.max.x && at.z >= bounds.min.z && at.z <= bounds.max.z && bounds.max.y <= at.y && bounds.max.y >= Bottom)
            {
                return true;
            }
        }
        return false;
    }
}

[HarmonyPatch(typeof(Character), "Update")]
internal static class FinalAscentVoidFallTick
{
    /// <summary>
    /// Shared across all frames, so at most one failure is logged per session.
    /// </summary>
    private static bool _told;

    private static void Postfix(Character __instance)
    {
        if (__instance == null || !__instance.IsLocal)
        {
            return;
        }
        try
        {
            FinalAscentVoidFall.Frame(__instance);
        }
        catch (Exception ex)
        {
            if (!_told)
            {
                _told = true;
                Plugin.Log.LogWarning(string.Format("[FinalAscent] Void fall check failed: {0}", ex));
            }
        }
    }
}
