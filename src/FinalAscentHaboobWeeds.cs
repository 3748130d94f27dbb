using System.Collections.Generic;
using HarmonyLib;
using Photon.Pun;
using UnityEngine;
using Zorro.Core;

namespace TrueFinalAscent;

// The storm's tumbleweeds: rolled out just ahead of the front near players, paced along with it, and counted when one knocks the local player.
internal static class FinalAscentHaboobWeeds
{
    private const string Tag = "[FinalAscent] Haboob:";

    // Instantiation tag that marks a weed as the storm's own.
    internal const string Badge = "FA_HaboobWeed";

    // Longest one stays, in seconds.
    internal const float Life = 30f;

    // Deed tally the knocks count towards.
    internal const string Tally = "x.sand";

    // Seconds between two weeds, and before the first one.
    private const float GapLeast = 6f;
    private const float GapMost = 13f;
    private const float FirstLeast = 3f;
    private const float FirstMost = 7f;

    // Most storm weeds out at once.
    private const int MostWeeds = 6;

    // How far ahead of and behind the front a player can be to get a weed sent at them.
    private const float AheadMost = 120f;
    private const float BehindMost = 10f;

    // Where a weed starts: this far behind the front, and up to this far to either side of the player.
    private const float SpawnLeast = 2f;
    private const float SpawnMost = 8f;
    private const float Side = 15f;

    // Each weed's own spot relative to the front, and its own sideways lane.
    private const float SpotLeast = -6f;
    private const float SpotMost = 3f;
    private const float Drift = 3f;

    // How hard a weed closes on its spot, and by how much speed at most.
    private const float Catch = 0.8f;
    private const float CatchMost = 8f;

    // Steering strength and its limits.
    private const float Gain = 2f;
    private const float PushMost = 30f;
    private const float BrakeMost = 15f;
    private const float SideMost = 8f;
    private const float PaceMost = 40f;

    // Weeds further behind or ahead of the front than this are taken away.
    private const float LagMost = 30f;
    private const float LeadMost = 25f;

    // After a knock: how long before climbing or settled footing ends it, how long settled counts, and the longest it lasts.
    private const float KnockGrace = 0.75f;
    private const float Settle = 0.75f;
    private const float KnockMost = 12f;

    private static bool _wasRolling;
    private static bool _knocked;
    private static float _next = -1f;
    private static float _knockAt = -100f;
    private static readonly List<Character> Living = new List<Character>();

    internal static void Tick()
    {
        var hasFront = FinalAscentHaboob.Front(out var front, out var dir);
        var rolling = FinalAscentHaboob.Rolling;
        // Storm weeds are taken away the moment rolling stops.
        if (_wasRolling && !rolling)
            Expire();
        _wasRolling = rolling;

        KnockTick();

        if (hasFront)
            Stray(front, dir);

        // Only the host sends weeds. Resetting _next means the next start waits a fresh first
        // delay.
        if (!hasFront || !PhotonNetwork.InRoom || !PhotonNetwork.IsMasterClient || FinalAscentWeatherCalm.Now || FinalAscentWeatherApi.Harmless("sand") || !FinalAscentPlace.InRun() || FinalAscentPlace.AtAirport())
        {
            _next = -1f;
            return;
        }

        if (_next < 0f)
        {
            _next = Time.time + Random.Range(FirstLeast, FirstMost);
            return;
        }

        if (Time.time < _next)
            return;

        // The next gap is set before the cap check, so a full field tries again after a gap rather
        // than every frame.
        _next = Time.time + Random.Range(GapLeast, GapMost);
        if (FinalAscentNoonWeed.Count(Badge) >= MostWeeds)
            return;

        Living.Clear();
        foreach (var ch in PlayerHandler.GetAllPlayerCharacters())
        {
            if (ch == null || ch.data == null || ch.data.dead || FinalAscentWeatherApi.Immune(ch, "sand"))
                continue;

            // Positive means ahead of the front. Players from 10 m behind to 120 m ahead qualify.
            var ahead = (ch.Center.x - front) * dir;
            if (ahead >= -BehindMost && ahead <= AheadMost)
                Living.Add(ch);
        }

        if (Living.Count > 0)
            Roll(Living[Random.Range(0, Living.Count)].Center, front, dir);
    }

    // Sets a weed rolling behind the front near the chosen player, with a few tries to find a spot.
    private static void Roll(Vector3 who, float front, float dir)
    {
        for (var i = 0; i < 6; i++)
        {
            // A weed starts 2–8 m behind the front and up to 15 m to either side, at the player's
            // height, with six tries.
            if (FinalAscentHighNoonWeeds.Place(front - dir * Random.Range(SpawnLeast, SpawnMost), who.z + Random.Range(-Side, Side), who.y, Badge, Tag))
                return;
        }
    }

    // Takes away storm weeds that fell too far behind or got too far ahead of the front.
    private static void Stray(float front, float dir)
    {
        var all = FinalAscentNoonWeed.All;
        for (var i = 0; i < all.Count; i++)
        {
            var weed = all[i];
            if (weed == null || weed.Badge != Badge)
                continue;

            var ahead = (weed.transform.position.x - front) * dir;
            // The weed is removed past 30 m behind or 25 m ahead of the front.
            if (ahead < -LagMost || ahead > LeadMost)
                weed.Expire();
        }
    }

    internal static void Turned()
    {
        Expire();
        _next = -1f;
    }

    private static void Expire()
    {
        var all = FinalAscentNoonWeed.All;
        for (var i = 0; i < all.Count; i++)
        {
            if (all[i] != null && all[i].Badge == Badge)
                all[i].Expire();
        }
    }

    // Paces a storm weed on its own spot along the front; false for any other weed.
    internal static bool Steer(TumbleWeed weed, Rigidbody rig, PhotonView view)
    {
        if (rig == null || view == null)
            return false;

        var data = view.InstantiationData;
        if (data == null || data.Length == 0 || !object.Equals(data[0], Badge) || !FinalAscentHaboob.Front(out var front, out var dir))
            return false;

        // Returning true still replaces the original update; only the owner of a non-kinematic
        // body applies force.
        if (!view.IsMine || rig.isKinematic)
            return true;

        // Each view id gets a fixed spot. For example, id 1000 × 0.618034 gives a fraction of
        // 0.034, so the spot is -6 + 9 × 0.034 ≈ -5.69 m.
        var spot = Mathf.Lerp(SpotLeast, SpotMost, Mathf.Repeat(view.ViewID * 0.618034f, 1f));
        var lane = Mathf.Lerp(-Drift, Drift, Mathf.Repeat(view.ViewID * 0.414214f + 0.5f, 1f));
        var ahead = (rig.position.x - front) * dir;
        // Storm speed plus a catch-up of at most ±8, capped at 40. A weed at -6 aiming for -2 gets
        // +3.2.
        var pace = Mathf.Min(PaceMost, FinalAscentHaboob.Speed + Mathf.Clamp((spot - ahead) * Catch, -CatchMost, CatchMost));
        var velocity = rig.linearVelocity;
        // Pushing forward is allowed up to 30, braking up to 15.
        var push = Mathf.Clamp((pace - velocity.x * dir) * Gain, -BrakeMost, PushMost);
        var sideways = Mathf.Clamp((lane - velocity.z) * Gain, -SideMost, SideMost);
        rig.AddForce(new Vector3(dir * push, 0f, sideways), ForceMode.Acceleration);
        return true;
    }

    // True when a storm weed hits the local player hard enough to count as a knock.
    internal static bool Knocks(TumbleWeed weed, Collision collision, Rigidbody rig, float scale, List<Character> ignored)
    {
        if (weed == null || collision == null || collision.gameObject == null || rig == null || !FinalAscentApocalypse.Active)
            return false;

        var noon = weed.GetComponent<FinalAscentNoonWeed>();
        if (noon == null || noon.Badge != Badge)
            return false;

        var who = FinalAscentBallRules.OwnerOf(collision.gameObject);
        if (who == null || !who.IsLocal || (ignored != null && ignored.Contains(who)))
            return false;

        // A scale of zero is treated as full size, so there is no division by zero.
        var size = scale == 0f ? 1f : Mathf.Clamp01(weed.transform.localScale.x / scale);
        var power = weed.testFullPower ? 1f : Mathf.Clamp01(rig.linearVelocity.magnitude * size * weed.powerMultiplier);
        // Glancing touches below 0.2 power don't count.
        if (power < 0.2f)
            return false;

        FinalAscentWeatherApi.Deed(Tally, 248, 1f);
        _knockAt = Time.time;
        _knocked = true;
        return true;
    }

    // Whether the local player is still reeling from a storm weed's knock.
    internal static bool Knocked(Character who)
    {
        // A knock ends after KnockMost even if KnockTick hasn't cleared it yet.
        return _knocked && who != null && who.IsLocal && Time.time - _knockAt <= KnockMost;
    }

    // Ends a knock once the player is dead, climbing, back on their feet for a moment, or it has simply lasted long enough.
    private static void KnockTick()
    {
        if (!_knocked)
            return;

        var me = Character.localCharacter;
        var since = Time.time - _knockAt;
        // Within the first 0.75 s, neither climbing nor footing ends the knock, so the moment of
        // the hit itself doesn't clear it.
        if (me == null || me.data == null || me.data.dead || since > KnockMost
            || (since > KnockGrace && me.data.isClimbingAnything)
            || (since > KnockGrace && me.data.isGrounded && me.data.groundedFor >= Settle && me.data.fallSeconds <= 0f))
        {
            _knocked = false;
        }
    }
}

[HarmonyPatch(typeof(TumbleWeed), "FixedUpdate")]
internal static class FinalAscentHaboobWeedSteer
{
    // A storm weed takes the whole update rather than stacking a push beside the wind's own, which would outpull it.
    private static bool Prefix(TumbleWeed __instance, Rigidbody ___rig, PhotonView ___photonView, bool __runOriginal)
    {
        if (!__runOriginal)
            return false;

        // Returning false skips the original FixedUpdate.
        return !FinalAscentHaboob.Rolling || !FinalAscentHaboobWeeds.Steer(__instance, ___rig, ___photonView);
    }
}
