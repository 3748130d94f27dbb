using System;
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;

namespace TrueFinalAscent;

// A sleeping frog on the ground with no target and no character nearby skips its
// FixedUpdate and LateUpdate. Its body is made kinematic while it rests, and its timers
// are advanced by the rested time when it wakes.
internal static class FinalAscentThriftFrogs
{
    private const string Name = "frogs";

    // A resting frog wakes when a character comes within Wake; a frog only starts resting
    // with nobody within Leave.
    private const float Wake = 200f;
    /// <summary>
    /// Leave is 10 larger than Wake, so a character standing near the edge cannot flip a frog
    /// between resting and awake every frame.
    /// </summary>
    private const float Leave = 210f;

    internal static AccessTools.FieldRef<Mob, Rigidbody> RigOf;
    internal static AccessTools.FieldRef<FrogTongue, float> CheckTimer;
    internal static AccessTools.FieldRef<FrogTongue, float> AttackTimer;
    internal static AccessTools.FieldRef<FrogTongue, float> SinceFire;
    internal static AccessTools.FieldRef<FrogTongue, bool> Pulling;
    internal static AccessTools.FieldRef<FrogTongue, Character> Target;
    internal static AccessTools.FieldRef<FrogTongue, bool> Licked;

    private static readonly Dictionary<FrogTongue, Rest> Resting = new Dictionary<FrogTongue, Rest>();

    // Handed to Purge; a field, so nothing allocates.
    private static readonly List<FrogTongue> Dead = new List<FrogTongue>();

    private static long _skips;

    internal static FinalAscentThrift.Part Fix;

    // Binds the fields the frog's update keeps between calls. False if any of them is
    // missing, and then nothing is bound.
    internal static bool Ready()
    {
        if (RigOf != null)
        {
            return true;
        }

        if (!FinalAscentThrift.Can(Name, typeof(Mob), null, "rig")
            || !FinalAscentThrift.Can(Name, typeof(FrogTongue), "LateUpdate",
                "_checkTimer", "_attackCheckTimer", "_sinceFire",
                "_isPulling", "_targetCharacter", "t"))
        {
            return false;
        }

        RigOf = AccessTools.FieldRefAccess<Mob, Rigidbody>("rig");
        CheckTimer = AccessTools.FieldRefAccess<FrogTongue, float>("_checkTimer");
        AttackTimer = AccessTools.FieldRefAccess<FrogTongue, float>("_attackCheckTimer");
        SinceFire = AccessTools.FieldRefAccess<FrogTongue, float>("_sinceFire");
        Pulling = AccessTools.FieldRefAccess<FrogTongue, bool>("_isPulling");
        Target = AccessTools.FieldRefAccess<FrogTongue, Character>("_targetCharacter");
        Licked = AccessTools.FieldRefAccess<FrogTongue, bool>("t");

        Fix = FinalAscentThrift.Join(Name,
            restore: Restore, frame: null, purge: Purge, census: Census);
        return true;
    }

    // Asked before any of the body; gives the update back the moment anything would need it.
    internal static bool Idle(FrogTongue frog)
    {
        if (!FinalAscentThrift.Live(Fix))
        {
            return false;
        }

        // rest is null for a frog that is not resting yet; it then picks the wider Leave radius to
        // start resting.
        Resting.TryGetValue(frog, out Rest rest);
        // FixedUpdate and LateUpdate both ask this, and the first one to see the frog idle creates
        // its rest, so the second one already uses Wake.
        bool near = frog.sleeping
                    && frog.mobItem != null
                    && frog.mobItem.itemState == ItemState.Ground
                    && !Pulling(frog)
                    && Target(frog) == null
                    && !Licked(frog)
                    && !FinalAscentThriftWorld.AnyWithin(frog.transform.position,
                        rest != null ? Wake : Leave);
        if (!near)
        {
            if (rest != null)
            {
                WakeOne(frog, rest);
                // Removed right after waking, so the timers are advanced only once per rest.
                Resting.Remove(frog);
            }
            return false;
        }

        // First resting frame: note when resting began and make the body kinematic.
        if (rest == null)
        {
            Rigidbody rig = RigOf(frog);
            rest = new Rest { Since = Time.time, FixedSince = Time.fixedTime };
            if (rig != null && !rig.isKinematic)
            {
                rig.isKinematic = true;
                // Only a body this code made kinematic is given back; a frog that was already
                // kinematic stays as it was.
                rest.SetKinematic = true;
            }
            Resting[frog] = rest;
        }

        _skips++;
        return true;
    }

    private static void WakeOne(FrogTongue frog, Rest rest)
    {
        if (frog == null)
        {
            // A frog destroyed while resting compares equal to null, so there is nothing to give
            // back.
            return; // torn down while resting
        }

        Rigidbody rig = RigOf(frog);
        if (rest.SetKinematic && rig != null && rig.isKinematic)
        {
            rig.isKinematic = false;
        }

        // Example: a 3 second rest lowers a check timer of 5 to 2. The two countdowns use
        // Time.time, while _sinceFire counts up in fixed time.
        float awake = Time.time - rest.Since;
        float awakeFixed = Time.fixedTime - rest.FixedSince;
        ref float checkLeft = ref CheckTimer(frog);
        checkLeft -= awake;
        ref float attackLeft = ref AttackTimer(frog);
        attackLeft -= awake;
        ref float fireElapsed = ref SinceFire(frog);
        fireElapsed += awakeFixed;
    }

    // Wakes every resting frog when the part is turned off.
    private static void Restore()
    {
        foreach (KeyValuePair<FrogTongue, Rest> pair in Resting)
        {
            WakeOne(pair.Key, pair.Value);
        }
        // Cleared after the loop, since a dictionary cannot change while it is being enumerated.
        Resting.Clear();
    }

    private static void Purge()
    {
        FinalAscentThrift.Purge(Resting, Dead);
    }

    private static string Census(float seconds)
    {
        string line = $"frogs resting {Resting.Count} (skipped calls {FinalAscentThrift.Rate(_skips, seconds)}/s)";
        _skips = 0L;
        return line;
    }

    private sealed class Rest
    {
        internal float Since;
        internal float FixedSince;
        internal bool SetKinematic;
    }
}

// The physics half: skips FixedUpdate while the frog rests.
[HarmonyPatch(typeof(FrogTongue), "FixedUpdate")]
internal static class FinalAscentThriftFrogPhysics
{
    private static bool Prepare(System.Reflection.MethodBase original)
        => original != null
           || (FinalAscentThrift.Can("frogs", typeof(FrogTongue), "FixedUpdate")
               && FinalAscentThriftFrogs.Ready());

    private static bool Prefix(FrogTongue __instance)
    {
        try
        {
            return !FinalAscentThriftFrogs.Idle(__instance);
        }
        catch (Exception error)
        {
            FinalAscentThrift.Fail(FinalAscentThriftFrogs.Fix, error);
            return true; // the update as written
        }
    }
}

// The visual half: skips LateUpdate while the frog rests.
[HarmonyPatch(typeof(FrogTongue), "LateUpdate")]
internal static class FinalAscentThriftFrogLook
{
    private static bool Prepare(System.Reflection.MethodBase original)
        => original != null || FinalAscentThriftFrogs.Ready();

    private static bool Prefix(FrogTongue __instance)
    {
        try
        {
            return !FinalAscentThriftFrogs.Idle(__instance);
        }
        catch (Exception error)
        {
            FinalAscentThrift.Fail(FinalAscentThriftFrogs.Fix, error);
            return true;
        }
    }
}
