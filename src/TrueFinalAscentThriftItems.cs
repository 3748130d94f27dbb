/*
 * Turns off network synchronization for idle items this client owns, and turns it back on before
 * each send. In a room with another player, Frame walks a window of up to 64 entries of the global
 * item list per frame. Each owned UnreliableOnChange view that passes Dropped is set to Off and
 * recorded in Silent. The RunViewUpdate prefix calls BeforeSend ahead of serialization, which
 * rechecks every silenced view and restores any that fails, or all of them when the part is not
 * live. Restore, Frame, Purge and Census reach the shared part through Join.
 */
using System;
using System.Collections.Generic;
using HarmonyLib;
using Photon.Pun;
using UnityEngine;

namespace TrueFinalAscent;

// Items this client owns that lie still on the ground and whose last sent state holds
// nothing new have their view synchronization turned off. Before every send the silenced
// views are checked again, and any item that is no longer idle gets its synchronization
// back in the same frame.
internal static class FinalAscentThriftItems
{
    private const string Name = "idle items";

    // Items looked at per frame, walking round the item list.
    private const int PerFrame = 64;

    internal static AccessTools.FieldRef<Item, ItemPhysicsSyncer> SyncerOf;
    internal static AccessTools.FieldRef<ItemPhysicsSyncer, int> Forced;

    private static int _cursor;
    private static long _woken;
    internal static FinalAscentThrift.Part Fix;

    /// <summary>
    /// Binds once; later calls return true as soon as SyncerOf is set. Returns false, binding
    /// neither field, if either type lacks the named members or the view helpers cannot be readied.
    /// </summary>
    internal static bool Ready()
    {
        if (SyncerOf != null)
        {
            return true;
        }
        if (!FinalAscentThrift.Can(
                Name, typeof(Item), null, "physicsSyncer")
            || !FinalAscentThrift.Can(
                Name, typeof(ItemPhysicsSyncer), "ShouldSendData",
                "forceSyncFrames")
            || !FinalAscentThriftNetwork.ReadyViews())
        {
            return false;
        }
        SyncerOf = AccessTools.FieldRefAccess<Item, ItemPhysicsSyncer>("physicsSyncer");
        Forced = AccessTools.FieldRefAccess<ItemPhysicsSyncer, int>("forceSyncFrames");
        Fix = FinalAscentThrift.Join(Name, restore: Restore, frame: Frame,
            purge: Purge, census: Census);
        return true;
    }

    private sealed class Idle
    {
        internal Item Item;
        internal ItemPhysicsSyncer Syncer;
    }

    /// <summary>
    /// Keyed by view, holding the item and syncer captured when it was silenced, so each recheck
    /// uses those same objects.
    /// </summary>
    private static readonly Dictionary<PhotonView, Idle> Silent = new Dictionary<PhotonView, Idle>();

    // On the ground, at rest, not forced to sync, observed only by its syncer, and with a
    // last sent state that carries nothing new.
    private static bool Dropped(PhotonView view, Item item, ItemPhysicsSyncer syncer)
    {
        // The body must be kinematic or sleeping, no frames may be forced to sync, and the view
        // must pass MixedReliable.
        if (item == null || syncer == null || item.itemState != ItemState.Ground
            || item.rig == null || (!item.rig.isKinematic && !item.rig.IsSleeping())
            || Forced(syncer) != 0 || !FinalAscentThriftNetwork.MixedReliable(view))
        {
            return false;
        }
        List<Component> observed = view.ObservedComponents;
        if (observed == null || observed.Count != 1 || observed[0] != syncer)
        {
            return false;
        }
        // The last payload must be exactly four entries: the view's own ID, false, null and false.
        // A missing record or any other shape counts as not idle.
        List<object> sent = FinalAscentThriftNetwork.LastSent(view);
        return sent != null
               && sent.Count == 4
               && sent[0] is int viewID && viewID == view.ViewID
               && sent[1] is bool script && !script
               && sent[2] == null
               && sent[3] is bool body && !body;
    }

    /// <summary>
    /// Shared by BeforeSend and Purge, so entries are removed only after enumerating Silent, which
    /// cannot change during enumeration.
    /// </summary>
    private static readonly List<PhotonView> Scratch = new List<PhotonView>();

    private static void Frame()
    {
        // Offline, outside a room, or alone with a player count of 1, nothing is silenced.
        if (!PhotonNetwork.InRoom || PhotonNetwork.OfflineMode || PhotonNetwork.CurrentRoom == null
            || PhotonNetwork.CurrentRoom.PlayerCount <= 1)
        {
            return;
        }
        List<Item> all = Item.ALL_ITEMS;
        int total = all.Count;
        // The cursor advances before each read, so with 100 items and the cursor at 99 the first
        // item read is index 0. With fewer than 64 items, step < total stops a second pass, and an
        // empty list never reaches the modulo.
        for (int step = 0; step < PerFrame && step < total; step++)
        {
            _cursor = (_cursor + 1) % total;
            Item item = all[_cursor];
            if (item == null)
            {
                continue;
            }
            PhotonView view = item.photonView;
            // Views already Off or in another mode were not set by this code and are left alone.
            if (view == null || !view.IsMine || view.Synchronization != ViewSynchronization.UnreliableOnChange
                || Silent.ContainsKey(view))
            {
                continue;
            }
            ItemPhysicsSyncer syncer = SyncerOf(item);
            if (Dropped(view, item, syncer))
            {
                view.Synchronization = ViewSynchronization.Off;
                Silent[view] = new Idle { Item = item, Syncer = syncer };
            }
        }
    }

    // Before each send, gives synchronization back to every silenced view whose item is
    // no longer idle, or all of them when the part is off.
    internal static void BeforeSend()
    {
        if (Silent.Count == 0 || !FinalAscentThrift.Sound(Fix))
        {
            return;
        }
        Scratch.Clear();
        foreach (KeyValuePair<PhotonView, Idle> pair in Silent)
        {
            PhotonView view = pair.Key;
            if (view == null)
            {
                continue; // stale key; Purge collects these
            }
            // A view is restored if the part is off, it changed owner, its mode was changed
            // elsewhere, or its item is no longer idle.
            if (!FinalAscentThrift.Live(Fix) || !view.IsMine
                || view.Synchronization != ViewSynchronization.Off
                || !Dropped(view, pair.Value.Item, pair.Value.Syncer))
            {
                Scratch.Add(view);
            }
        }
        foreach (PhotonView view in Scratch)
        {
            Give(view);
            _woken++;
        }
        Scratch.Clear();
    }

    private static void Give(PhotonView view)
    {
        // Only a view still Off is switched back, so a mode set by other code stays.
        if (Silent.Remove(view) && view != null && view.Synchronization == ViewSynchronization.Off)
        {
            view.Synchronization = ViewSynchronization.UnreliableOnChange;
        }
    }

    /// <summary>
    /// Turns every silenced view back on when the part is turned off.
    /// </summary>
    private static void Restore()
    {
        foreach (PhotonView view in Silent.Keys)
        {
            if (view != null && view.Synchronization == ViewSynchronization.Off)
            {
                view.Synchronization = ViewSynchronization.UnreliableOnChange;
            }
        }
        Silent.Clear();
    }

    /// <summary>
    /// Destroyed views compare equal to null but remain usable as keys, so they are collected here.
    /// </summary>
    private static void Purge()
    {
        Scratch.Clear();
        foreach (PhotonView view in Silent.Keys)
        {
            if (view == null)
            {
                Scratch.Add(view);
            }
        }
        foreach (PhotonView view in Scratch)
        {
            Silent.Remove(view);
        }
        Scratch.Clear();
    }

    private static string Census(float seconds)
    {
        // Reports the silenced count and the wake rate over the period, then resets the counter.
        string line = $"idle item views off {Silent.Count} (woken {FinalAscentThrift.Rate(_woken, seconds)}/s)";
        _woken = 0L;
        return line;
    }
}

// Runs before PhotonNetwork's view update, which serializes the views for sending.
[HarmonyPatch(typeof(PhotonNetwork), "RunViewUpdate")]
internal static class FinalAscentThriftItemSend
{
    /// <summary>
    /// Binds the part when Harmony asks without a method; a failed binding leaves RunViewUpdate
    /// unpatched.
    /// </summary>
    private static bool Prepare(System.Reflection.MethodBase original)
        => original != null
           || (FinalAscentThrift.Can("idle items", typeof(PhotonNetwork), "RunViewUpdate")
               && FinalAscentThriftItems.Ready());

    private static void Prefix()
    {
        try
        {
            // Errors go to Fail; the void prefix never stops the view update from running.
            FinalAscentThriftItems.BeforeSend();
        }
        catch (Exception error)
        {
            FinalAscentThrift.Fail(FinalAscentThriftItems.Fix, error);
        }
    }
}
