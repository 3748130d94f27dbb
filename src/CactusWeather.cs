using System;
using System.Reflection;
using BepInEx;
using HarmonyLib;
using Photon.Pun;
using UnityEngine;

namespace TrueFinalAscent;

// The cactus rain's network side: every character's view carries the RPCs that plant, uproot
// and shrink on every client.
public class FinalAscentCactusSync : MonoBehaviour
{
    [PunRPC]
    public void RPC_FinalAscentCacti(float[] spots, byte[] kinds, int[] ids, int[] stages)
    {
        // Runs on every client, so each one plants the same cacti from the same arrays; the four
        // arrays are read together by Plant.
        FinalAscentCacti.Plant(spots, kinds, ids, stages);
    }

    [PunRPC]
    public void RPC_FinalAscentCactiGone(int[] ids)
    {
        FinalAscentCacti.Uproot(ids);
    }

    [PunRPC]
    public void RPC_FinalAscentBallsShrink(int[] ids)
    {
        FinalAscentCactusRain.Shrink(ids);
    }
}

/// <summary>
/// Every character gets the sync component as it wakes, so the RPCs above have a receiver on each
/// character's view.
/// </summary>
[HarmonyPatch(typeof(Character), "Awake")]
internal static class FinalAscentCactusAttach
{
    private static void Postfix(Character __instance)
    {
        PhotonView view = __instance.GetComponentInParent<PhotonView>();
        // A view can hold several characters or be reached twice; the second check keeps one sync
        // component per view.
        if (view == null || view.GetComponent<FinalAscentCactusSync>() != null)
            return;
        view.gameObject.AddComponent<FinalAscentCactusSync>();
        // Photon caches which behaviours on a view carry RPCs; without a refresh the component
        // added at runtime would not receive them.
        view.RefreshRpcMonoBehaviourCache();
    }
}

// What the rain drops is watched until it lands: a mob takes the spot it rests on as its
// new home and patrols from there; dynamite keeps its own position as the place it goes off.
internal sealed class FinalAscentRainLander : MonoBehaviour
{
    // A cactus learns where it stands once it rests.
    private static readonly AccessTools.FieldRef<Mob, Vector3> StartPos
        = AccessTools.FieldRefAccess<Mob, Vector3>("startPos");
    private static readonly AccessTools.FieldRef<Mob, Vector3> StartUp
        = AccessTools.FieldRefAccess<Mob, Vector3>("startUp");
    private static readonly System.Reflection.MethodInfo NewPatrol
        = AccessTools.Method(typeof(Mob), "GetNewPatrolPos");
    private static readonly AccessTools.FieldRef<Dynamite, Vector3> BombAt
        = AccessTools.FieldRefAccess<Dynamite, Vector3>("dynamitePosition");

    private const float SettleSeconds = 0.5f;
    // Below this a falling body counts as lying still.
    private const float SettleSpeed = 0.5f;

    private Mob _mob;
    private Dynamite _bomb;
    private Item _item;
    private Rigidbody _rig;
    private float _still;
    private bool _toldLanded;
    private float _born;

    // A cactus the rain carried is ours; a hand-planted cactus is someone else's.
    internal static bool FromRain(Component part)
    {
        PhotonView view = part != null ? part.GetComponentInParent<PhotonView>() : null;
        object[] data = view != null ? view.InstantiationData : null;
        // Only objects spawned with "FA_CactusRain" as their first instantiation datum count;
        // anything spawned without data is left alone.
        return data != null && data.Length > 0 && Equals(data[0], "FA_CactusRain");
    }

    internal static void Watch(Component part)
    {
        // Called from both the Mob and Dynamite Start patches, so one object carrying both would
        // be watched only once.
        if (part == null || part.GetComponent<FinalAscentRainLander>() != null || !FromRain(part))
            return;
        FinalAscentRainLander r = part.gameObject.AddComponent<FinalAscentRainLander>();
        r._born = Time.time;
        r._mob = part.GetComponent<Mob>();
        r._bomb = part.GetComponent<Dynamite>();
        r._item = part.GetComponent<Item>();
        r._rig = r._item != null && r._item.rig != null ? r._item.rig : part.GetComponent<Rigidbody>();
        // A kinematic charge is made to fall.
        if (r._bomb != null && r._rig != null && r._rig.isKinematic)
        {
            // A kinematic body ignores gravity and would hang where it spawned; the charge needs
            // to fall and come to rest.
            r._rig.isKinematic = false;
            r._rig.useGravity = true;
        }
    }

    private void Update()
    {
        // Once the item leaves the ground state (picked up, held) the watcher removes itself; a
        // part with no Item keeps returning here without being destroyed.
        if (_item == null || _item.itemState != ItemState.Ground)
        {
            if (_item != null)
                Destroy(this);
            return;
        }

        // Dynamite: the charge's position is kept on the instance's own point.
        if (_bomb != null)
        {
            // Rewritten every frame while it lies on the ground, so the explosion happens where
            // the charge is now, not where it spawned.
            BombAt(_bomb) = transform.position;
            // The first second is skipped so a charge that is momentarily slow at spawn is not
            // reported as landed; the log is written only once.
            if (!_toldLanded && Time.time - _born > 1f && _rig != null)
            {
                // A squared speed under 0.01 means under 0.1 units per second.
                if (_rig.linearVelocity.sqrMagnitude < 0.01f)
                {
                    _toldLanded = true;
                    Plugin.Log.LogInfo(
                        $"[FinalAscent] Cactus Rain: dynamite lies at {FinalAscentBuilder.Fmt(transform.position)}.");
                }
            }
            return;
        }

        if (_mob == null)
        {
            Destroy(this);
            return;
        }

        // A mob with no rigidbody counts as still at once and settles after half a second.
        bool still = _rig == null || _rig.linearVelocity.magnitude < SettleSpeed;
        // Any frame above the settle speed resets the timer, so the mob must rest for half a
        // second without a break, not in total.
        _still = still ? _still + Time.deltaTime : 0f;
        if (_still < SettleSeconds)
            return;

        StartPos(_mob) = transform.position;
        StartUp(_mob) = transform.up;
        // A fresh patrol point is picked around the new home; if the method is not found the home
        // is still moved, just without a new target.
        NewPatrol?.Invoke(_mob, null);
        Destroy(this);
    }
}

[HarmonyPatch(typeof(Mob), "Start")]
internal static class FinalAscentRainLanderMob
{
    private static void Postfix(Mob __instance) => FinalAscentRainLander.Watch(__instance);
}

[HarmonyPatch(typeof(Dynamite), "Start")]
internal static class FinalAscentRainLanderBomb
{
    private static void Postfix(Dynamite __instance) => FinalAscentRainLander.Watch(__instance);
}

[HarmonyPatch(typeof(Dynamite), "RPC_Explode")]
internal static class FinalAscentRainLanderBoom
{
    private static void Postfix(Dynamite __instance)
    {
        if (FinalAscentRainLander.FromRain(__instance))
            Plugin.Log.LogInfo(
                $"[FinalAscent] Cactus Rain: dynamite explodes at {FinalAscentBuilder.Fmt(__instance.transform.position)}.");
    }
}

// The clock turns our way while a weather runs, and turns back the moment it is over.
internal static class FinalAscentClockJump
{
    private const string Tag = "[FinalAscent]";

    // 0 midnight, 12 noon.
    private const float Midnight = 0f, Noon = 12f;

    // Our last move.
    private static bool _jumped;
    private static string _key = "";
    private static float _was;

    internal static void Enter(string key)
    {
        var w = FinalAscentWeatherBook.Of(key);
        if (w == null || w.Clock != ClockRule.Night && w.Clock != ClockRule.Day)
            return;
        DayNightManager day = DayNightManager.instance;
        if (day == null)
            return;
        bool wantsDay = w.Clock == ClockRule.Day;
        // isDay of 0.5 or more is read as day.
        if ((day.isDay >= 0.5f) == wantsDay)
        {
            // Already where it should be, so we leave it - but a run that found the clock wrong and
            // turned it is still ours to hand back, whichever way the next run points it.
            if (_jumped)
                _key = key;
            return;
        }
        // Only the first jump saves the time, so several weathers in a row still return to the
        // clock before any of them started.
        if (!_jumped)
        {
            _was = day.timeOfDay;
            _jumped = true;
        }
        _key = key;
        day.timeOfDay = wantsDay ? Noon : Midnight;
        Plugin.Log.LogInfo($"{Tag} Mod weather '{key}': the clock moves from {_was:0.0} to {day.timeOfDay:0.0} while it runs.");
        Share(day);
    }

    internal static void Leave(string key)
    {
        // Only the weather that last moved the clock may put it back; leaving any other weather
        // changes nothing.
        if (!_jumped || _key != key)
            return;
        // The flag is cleared before the manager is checked, so without a manager the saved time
        // is dropped rather than restored later.
        _jumped = false;
        _key = "";
        DayNightManager day = DayNightManager.instance;
        if (day == null)
            return;
        day.timeOfDay = _was;
        Plugin.Log.LogInfo($"{Tag} Mod weather '{key}' over: the clock goes back to {_was:0.0}.");
        Share(day);
    }

    // A level teardown clears the board itself; the flag must go with it.
    internal static void Forget()
    {
        _jumped = false;
        _key = "";
    }

    // Only the master client shares the clock, and not at the airport.
    private static void Share(DayNightManager clock)
    {
        try
        {
            if (!PhotonNetwork.InRoom || !PhotonNetwork.IsMasterClient || FinalAscentPlace.AtAirport())
                return;
            PhotonView view = clock.GetComponent<PhotonView>();
            if (view != null)
                view.RPC("RPCA_SyncTime", RpcTarget.All, clock.dayCount, clock.timeOfDay);
        }
        catch (Exception e)
        {
            Plugin.Log.LogWarning($"{Tag} Clock sync failed: {e.Message}");
        }
    }
}
