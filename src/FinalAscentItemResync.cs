using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using ExitGames.Client.Photon;
using HarmonyLib;
using Photon.Pun;
using Photon.Realtime;
using UnityEngine;

namespace TrueFinalAscent;

/// <summary>
/// A client asks the master client for the rest poses of loose items. The master
/// resends them through vanilla's ForceSyncForFrames. Items without a position syncer
/// get their pose through SetKinematicRPC instead.
/// </summary>
internal static class FinalAscentItemResync
{
    private const string Tag = "[FinalAscent]";

    /// <summary>
    /// Photon event code raised by clients in Ask and handled only on the master client; sender and
    /// receiver must agree on it.
    /// </summary>
    internal const byte EventPlease = 183;
    private static bool _listening;
    /// <summary>
    /// Starts ten seconds in the past so the very first ask never falls into the merge window.
    /// </summary>
    private static float _lastResend = -10f;

    // Asks that arrive within this window merge into the running reply.
    private const float Merge = 0.5f;

    // Repeated asks from the same slot within the window are counted. Later asks skip
    // items that have not moved since the last pose was sent.
    private static readonly Dictionary<int, KeyValuePair<float, int>> Asked = new();
    private const float AskWindow = 60f;

    /// <summary>
    /// Null when the method is missing; Resend then logs a warning and sends nothing.
    /// </summary>
    private static readonly Action<Item, int> ForceSync = Bind();
    private static Action<Item, int> Bind()
    {
        var method = AccessTools.Method(typeof(Item), "ForceSyncForFrames");
        return method != null ? AccessTools.MethodDelegate<Action<Item, int>>(method) : null;
    }

    /// <summary>
    /// When the field is missing, Syncer is null and every item is treated as having a syncer, so
    /// SetKinematicRPC is never used.
    /// </summary>
    private static readonly FieldInfo SyncerField = AccessTools.Field(typeof(Item), "physicsSyncer");
    private static readonly AccessTools.FieldRef<Item, ItemPhysicsSyncer> Syncer =
        SyncerField != null ? AccessTools.FieldRefAccess<Item, ItemPhysicsSyncer>(SyncerField) : null;

    /// <summary>
    /// Returns 1 for a first ask or one after a 60 s gap, otherwise the previous count plus one.
    /// Asks at 1 s, 6 s and 20 s give 1, 2, 3.
    /// </summary>
    private static int CountAsk(int forWhom)
    {
        int run = 1;
        if (Asked.TryGetValue(forWhom, out var last) && Time.unscaledTime - last.Key < AskWindow)
        {
            run = last.Value + 1;
        }
        Asked[forWhom] = new KeyValuePair<float, int>(Time.unscaledTime, run);
        return run;
    }

    // Last rest pose sent per item (key: instance ID). 'Settled' uses 1 cm and 1 degree.
    private const float SettledMove = 0.01f;
    private const float SettledTurn = 1f;
    /// <summary>
    /// Shared by all slots, so a later ask from one client compares against poses sent for any
    /// client.
    /// </summary>
    private static readonly Dictionary<int, Pose> Rested = new();

    private sealed class Ear : IOnEventCallback
    {
        public void OnEvent(EventData photonEvent)
        {
            if (photonEvent.Code != EventPlease || !PhotonNetwork.IsMasterClient)
            {
                return;
            }
            Resend(photonEvent.Sender);
        }
    }

    internal static void Listen()
    {
        if (_listening)
        {
            return;
        }
        // Guarded by _listening so only one Ear is ever registered; registering twice would answer
        // each ask twice.
        PhotonNetwork.AddCallbackTarget(new Ear());
        _listening = true;
    }

    private static void Resend(int forWhom)
    {
        if (ForceSync == null)
        {
            Plugin.Log.LogWarning($"{Tag} ForceSyncForFrames not found - rest poses are skipped.");
            return;
        }
        // Null when the sender is no longer in the room; PlaceOne then sends to all players.
        var target = PhotonNetwork.CurrentRoom?.GetPlayer(forWhom);
        // Checked before CountAsk, so merged asks do not count toward the run.
        if (Time.unscaledTime - _lastResend < Merge)
        {
            // A reply is still running - only the items without a syncer go to the
            // asking client here.
            Plugin.Detail($"{Tag} Rest-pose request from slot {forWhom} falls into the running send window.");
            Place(target);
            return;
        }
        _lastResend = Time.unscaledTime;
        int run = CountAsk(forWhom);
        if (run == 1)
        {
            // A fresh run forgets earlier poses so every item is resent in full.
            Rested.Clear();
        }
        int resent = 0;
        int unchanged = 0;
        int unsyncable = 0;
        int placed = 0;
        var noSyncer = new Dictionary<string, int>();
        foreach (var item in Item.ALL_ITEMS)
        {
            if (item == null || !item.gameObject.activeInHierarchy || item.itemState != ItemState.Ground)
            {
                continue;
            }
            object syncer = null;
            // Any failure reading the field leaves syncer null, which counts the item as having no
            // syncer.
            try { syncer = Syncer != null ? Syncer(item) : null; }
            catch { }
            if (Syncer != null && syncer == null)
            {
                unsyncable++;
                noSyncer.TryGetValue(item.name, out var n);
                noSyncer[item.name] = n + 1;
                if (PlaceOne(item, target))
                {
                    placed++;
                }
                continue;
            }
            try
            {
                // Only repeat asks skip items; an item skips only while asleep and within 1 cm and
                // 1 degree of its last sent pose.
                if (run > 1 && Settled(item))
                {
                    unchanged++;
                    continue;
                }
                // Resends the item's pose over 30 frames.
                ForceSync(item, 30);
                resent++;
                // Recorded only after the resend call returns without throwing.
                Note(item);
            }
            catch (Exception exception)
            {
                Plugin.Detail("[FinalAscent]   '" + item.name + "' does not send: " + exception.Message);
            }
        }
        if (unsyncable > 0)
        {
            // Names as seen on the host ('Item.name'): what has no syncer, with the pose
            // sent via SetKinematicRPC where the item allows one.
            var top = new List<KeyValuePair<string, int>>(noSyncer);
            // Largest count first, so the log shows the ten most common names.
            top.Sort((a, b) => b.Value.CompareTo(a.Value));
            var names = new System.Text.StringBuilder();
            for (int i = 0; i < top.Count && i < 10; i++)
            {
                if (names.Length > 0)
                {
                    names.Append(", ");
                }
                names.Append(top[i].Value).Append("x ").Append(top[i].Key);
            }
            Plugin.Log.LogInfo($"{Tag} {unsyncable} items have no position syncer " +
                $"({names}) - for {placed} of them the pose was sent via SetKinematicRPC, " +
                "vanilla's second path.");
        }
        Plugin.Log.LogInfo($"{Tag} Rest pose of {resent} loose items goes to " +
            $"slot {forWhom} - vanilla's resend, this time at the right moment" +
            (run > 1 ? $" (ask {run}: {unchanged} unchanged items skipped)." : "."));
    }

    private static void Note(Item item)
    {
        var rig = item.rig;
        if (rig != null)
        {
            Rested[item.GetInstanceID()] = new Pose(rig.position, rig.rotation);
        }
    }

    private static bool Settled(Item item)
    {
        var rig = item.rig;
        // An item with no recorded pose never counts as settled, so it is always resent.
        return rig != null && rig.IsSleeping() && Rested.TryGetValue(item.GetInstanceID(), out var pose) &&
            (rig.position - pose.position).sqrMagnitude < SettledMove * SettledMove &&
            Quaternion.Angle(rig.rotation, pose.rotation) < SettledTurn;
    }

    /// <summary>
    /// Loose items with no position syncer: their pose is sent via SetKinematicRPC.
    /// </summary>
    private static void Place(Photon.Realtime.Player target)
    {
        foreach (var item in Item.ALL_ITEMS)
        {
            if (item != null && item.gameObject.activeInHierarchy && item.itemState == ItemState.Ground &&
                Syncer != null && Syncer(item) == null)
            {
                PlaceOne(item, target);
            }
        }
    }

    private static bool PlaceOne(Item item, Photon.Realtime.Player target)
    {
        try
        {
            var view = item.GetComponent<PhotonView>();
            var rig = item.GetComponent<Rigidbody>();
            // A view ID of 0 has no network identity to send the RPC through.
            if (view == null || rig == null || view.ViewID == 0)
            {
                return false;
            }
            // With no known target the pose goes to every player, host included.
            if (target != null)
            {
                view.RPC("SetKinematicRPC", target, rig.isKinematic, rig.position, rig.rotation);
            }
            else
            {
                view.RPC("SetKinematicRPC", RpcTarget.All, rig.isKinematic, rig.position, rig.rotation);
            }
            return true;
        }
        catch (Exception exception)
        {
            Plugin.Detail("[FinalAscent]   '" + item.name + "' cannot be set: " + exception.Message);
        }
        return false;
    }

    /// <summary>
    /// Asks the master client for the rest poses of loose items, repeated a few times.
    /// </summary>
    internal static void AskWhenReady()
    {
        if (Plugin.Instance == null || !FinalAscent.Active)
        {
            return;
        }
        Plugin.Instance.StartCoroutine(Ask());
    }

    /// <summary>
    /// Three asks at 1 s, 7 s and 27 s after start, since each wait follows the previous one.
    /// </summary>
    private static IEnumerator Ask()
    {
        // The first ask after a second, the rest after six and 20 seconds.
        float[] when = { 1f, 6f, 20f };
        for (int ask = 0; ask < when.Length; ask++)
        {
            yield return new WaitForSecondsRealtime(when[ask]);
            // Left the room, became the master or offline: no one to ask.
            if (!PhotonNetwork.InRoom || PhotonNetwork.IsMasterClient || PhotonNetwork.OfflineMode)
            {
                yield break;
            }
            // Sent reliably and only to the master client; the payload is empty because the
            // sender's actor number identifies the asker.
            PhotonNetwork.RaiseEvent(FinalAscentItemResync.EventPlease, null,
                new RaiseEventOptions { Receivers = ReceiverGroup.MasterClient }, SendOptions.SendReliable);
            Plugin.Detail($"{Tag} Asked for item rest poses (attempt {ask + 1}).");
        }
    }
}
