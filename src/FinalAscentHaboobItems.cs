using System;
using System.Collections.Generic;
using ExitGames.Client.Photon;
using HarmonyLib;
using Photon.Pun;
using Photon.Realtime;
using UnityEngine;
using UnityEngine.SceneManagement;
using Zorro.Core;

namespace TrueFinalAscent;

// Items left lying in the sandstorm's path get buried: held fast and sunk into the sand until someone digs them out.
internal static class FinalAscentHaboobItems
{
    private const string Tag = "[FinalAscent] Haboob:";

    // Room property key holding the buried items: { view id, hits left, sink in mm } triples, { id, 0, 0 } marks one that came back out.
    internal const string ListKey = "APXEB";

    // Hits it takes to get one back out.
    internal const int Digs = 5;

    // Most ids the list keeps at once - more than that slows everyone down on every sync.
    private const int Most = 300;

    // Most dug-out ids remembered at once.
    private const int FreedMost = 100;

    // Custom event raised by a digger who isn't the host, so the host stays in charge of it.
    private const byte EventDig = 197;

    // Tells the dig event apart from stray traffic.
    private const int Magic = 1212284929;

    // How often items get sorted.
    private const float ScanEvery = 0.25f;

    // Shortest gap between two sends of the buried-item list.
    private const float FlushEvery = 0.25f;

    // How often the list is trimmed of held items and ones that are gone.
    private const float PruneEvery = 1f;

    // Under this speed an item counts as coming to rest.
    private const float RestSpeed = 0.6f;

    // How long a moving item in reach stays watched for coming to rest.
    private const float WaitRest = 10f;

    private const float GroundGap = 0.3f;

    // Deepest and shallowest an item can get buried.
    private const float SinkMin = 0.03f;

    private const float SinkMax = 0.6f;

    // How high above where it buried to come back out.
    private const float Lift = 0.05f;

    // Seconds between digs, so a held-down interact button counts once.
    private const float DigGap = 0.3f;

    // How close to the item a digger has to be, so the host can't be talked into digging a remote one.
    private const float DigReach = 8f;

    private static readonly Dictionary<int, Entry> Store = new Dictionary<int, Entry>();
    private static readonly Dictionary<int, int> Before = new Dictionary<int, int>();
    private static readonly Dictionary<int, float> Waiting = new Dictionary<int, float>();
    private static readonly HashSet<int> Freed = new HashSet<int>();
    private static readonly List<int> FreedOrder = new List<int>();
    private static readonly List<int> Scratch = new List<int>();

    private static object _seen;
    private static bool _wasMaster;
    private static bool _dirty;
    private static float _scanAt;
    private static float _flushAt;
    private static float _pruneAt;
    private static int _dugId;
    private static bool _fullLogged;
    private static int _scene;
    private static int _buried;

    private static readonly int Solid = LayerMask.GetMask("Terrain", "Map");

    private static bool Master => !PhotonNetwork.InRoom || PhotonNetwork.IsMasterClient;

    // How many hits are left to get this item out, or 0 when it isn't buried (or isn't shown any more).
    internal static int LeftOf(Item item)
    {
        // Only a kinematic item counts, so one knocked loose reads as not buried until Prune locks
        // it down again.
        if (item == null || item.photonView == null || item.rig == null || !item.rig.isKinematic)
            return 0;

        // Brings the list up to date before reading it; a client takes the room's copy, and a
        // player who has just become host takes it over.
        Sync();

        if (!Store.TryGetValue(item.photonView.ViewID, out var e))
            return 0;

        return e.Left;
    }

    // True when an item is still buried for this player, with how many hits are left once the dig they're about to make has been allowed for.
    internal static bool Shown(Item item, out int left)
    {
        left = LeftOf(item);
        if (left <= 0)
            return false;

        left = Mathf.Max(0, FinalAscentHaboobMounds.Predicted(item.photonView.ViewID, left));
        return true;
    }

    // How many hits an item still has to take, from the list that came out, or 0 when it isn't buried. Used to decide whether a shake needs to land.
    internal static int StoredLeft(int id)
    {
        return Store.TryGetValue(id, out var e) ? e.Left : 0;
    }

    // The view ids currently buried, for a client to front-run their sink.
    internal static void BuriedIds(List<int> into)
    {
        into.Clear();
        into.AddRange(Store.Keys);
    }

    private static void Sync()
    {
        Adopt();

        // The host's own Store is the real list, so it never reads the room's copy back.
        if (Master && PhotonNetwork.InRoom)
            return;

        object raw = null;
        PhotonNetwork.CurrentRoom?.CustomProperties?.TryGetValue(ListKey, out raw);
        // This compares references, so any newly received property object is parsed again, even
        // with the same contents.
        if (raw == _seen)
            return;

        _seen = raw;
        Parse(raw, true);
    }

    private static void Parse(object raw, bool announce = false)
    {
        Before.Clear();
        if (announce)
        {
            foreach (var kvp in Store)
                Before[kvp.Key] = kvp.Value.Left;
        }

        Store.Clear();
        Freed.Clear();
        FreedOrder.Clear();

        if (raw is not int[] arr)
            return;

        // Reads whole triples only; a trailing partial triple is ignored.
        for (var i = 0; i + 2 < arr.Length; i += 3)
        {
            // An id of zero or below is skipped. A positive hit count means buried, zero means dug
            // out, and a negative count is dropped.
            if (arr[i] > 0 && arr[i + 1] > 0)
                Store[arr[i]] = new Entry { Left = arr[i + 1], SinkMm = arr[i + 2] };
            else if (arr[i] > 0 && arr[i + 1] == 0)
                Free(arr[i]);
        }

        // A digger that isn't the host dug a mound up - show it too, so the whole room's mounds drop, not just the host's.
        foreach (var kvp in Before)
        {
            if (Store.TryGetValue(kvp.Key, out var now))
            {
                // Only falling counts are echoed; a count that rose is left alone.
                if (now.Left < kvp.Value)
                    FinalAscentHaboobMounds.Echo(kvp.Key, now.Left);
            }
            else if (Freed.Contains(kvp.Key))
            {
                FinalAscentHaboobMounds.Echo(kvp.Key, 0);
            }
        }

        Before.Clear();
    }

    // Marks an item as already out, newest last, dropping the oldest when there are too many.
    private static void Free(int id)
    {
        // A repeated id returns here, so FreedOrder never holds duplicates and stays in step with
        // Freed.
        if (!Freed.Add(id))
            return;

        FreedOrder.Add(id);
        // Oldest first out. With FreedMost at 100, adding the 101st id drops the first one from
        // both collections.
        while (FreedOrder.Count > FreedMost)
        {
            Freed.Remove(FreedOrder[0]);
            FreedOrder.RemoveAt(0);
        }
    }

    private static void Adopt()
    {
        var master = Master;
        // On becoming host, this takes over the list the old host left in the room, so burials
        // already made aren't lost. Parse runs without announce, so no mounds are echoed.
        if (master && !_wasMaster && PhotonNetwork.InRoom)
        {
            object raw = null;
            PhotonNetwork.CurrentRoom?.CustomProperties?.TryGetValue(ListKey, out raw);
            Parse(raw);
            // Recorded so Sync doesn't parse the same object again.
            _seen = raw;
            if (Store.Count > 0 || Freed.Count > 0)
            {
                FinalAscentHaboob.Ensure();
                Plugin.Log.LogInfo($"{Tag} host change - {Store.Count} buried and {Freed.Count} dug-out items taken over.");
            }
        }

        _wasMaster = master;
    }

    // --- Dig events from other players ---

    // Registers the receiver that takes up a dig another player's client raised.
    internal static void Listen() { if (!_listening) { PhotonNetwork.AddCallbackTarget(new Ear()); _listening = true; } }
    private static bool _listening;

    private sealed class Ear : IOnEventCallback
    {
        public void OnEvent(EventData photonEvent)
        {
            // Only the host acts on a dig. The payload is { Magic, view id }.
            if (photonEvent.Code != EventDig || !PhotonNetwork.IsMasterClient)
                return;
            if (photonEvent.CustomData is not int[] d || d.Length != 2 || d[0] != Magic)
                return;

            // Find the sender's own character so the dig can be checked for range.
            Character who = null;
            foreach (var ch in PlayerHandler.GetAllPlayerCharacters())
            {
                // The range check uses the sender's own character, found by actor number, not
                // anything in the payload.
                if (ch != null && ch.photonView != null && ch.photonView.OwnerActorNr == photonEvent.Sender) { who = ch; break; }
            }
            if (who == null)
                return;

            FinalAscentHaboobItems.HostDig(d[1], who);
        }
    }

    private struct Entry
    {
        internal int Left;
        internal int SinkMm;
    }

    // --- Running the list ---

    internal static void Begin()
    {
        // A fresh round draws its own list, so last round's dug-out notes go - the host sends the cleared list out.
        if (FreedOrder.Count > 0 && Master)
            _dirty = true;

        Freed.Clear();
        FreedOrder.Clear();
        Waiting.Clear();
    }

    internal static void Tick()
    {
        var scene = SceneManager.GetActiveScene().handle;
        if (scene != _scene)
        {
            _scene = scene;
            Store.Clear();
            Waiting.Clear();
            Freed.Clear();
            FreedOrder.Clear();
            _seen = null;

            // A new scene keeps no items, so a list left in the room from the last one gets cleared.
            object stale = null;
            // The list is marked dirty only when the room actually holds one, so Flush then writes
            // null over it.
            _dirty = Master && PhotonNetwork.InRoom && PhotonNetwork.CurrentRoom?.CustomProperties?.TryGetValue(ListKey, out stale) == true && stale != null;
        }

        Adopt();

        // Only the host runs the list; everyone else reads it from the room.
        if (!Master)
        {
            Sync();
            return;
        }

        var now = Time.time;
        if (now >= _scanAt)
        {
            _scanAt = now + ScanEvery;
            Scan();
        }

        if (now >= _pruneAt)
        {
            _pruneAt = now + PruneEvery;
            Prune();
        }

        if (_dirty && now >= _flushAt)
        {
            _flushAt = now + FlushEvery;
            Flush();
        }
    }

    // Buries at-rest items the storm has reached since the last pass.
    private static void Scan()
    {
        if (!FinalAscentHaboob.Front(out var front, out var dir) || FinalAscentWeatherApi.Harmless("sand"))
        {
            Waiting.Clear();
            return;
        }

        var now = Time.time;
        var items = Item.ALL_ITEMS;
        for (var i = 0; i < items.Count; i++)
        {
            var item = items[i];
            if (item == null || item.itemState != ItemState.Ground || item.photonView == null)
                continue;

            var id = item.photonView.ViewID;
            // This is how far the front has already passed the item along its direction. For
            // example, front 100, item x 40 and dir 1 give 60, which is inside the 0–360 m band.
            // An item outside the band is still handled while it is in Waiting.
            var ahead = (front - item.transform.position.x) * dir;
            if (ahead < 0f || ahead > 360f)
            {
                if (!Waiting.ContainsKey(id))
                    continue;
            }

            if (Store.ContainsKey(id) || Freed.Contains(id) || !Candidate(item))
                continue;

            if (!Resting(item))
            {
                // The clock starts when the item is first seen moving. After WaitRest seconds it
                // is dropped, and it is re-added on the next pass only while it is still inside
                // the band.
                if (!Waiting.ContainsKey(id))
                    Waiting[id] = now;
                else if (now - Waiting[id] > WaitRest)
                    Waiting.Remove(id);

                continue;
            }

            Waiting.Remove(id);
            Bury(item, id);
        }
    }

    // Something thrown and left lying - not carried, not stuck on someone, not a backpack.
    private static bool Candidate(Item item)
    {
        if (item == null || item.itemState != ItemState.Ground || item.rig == null || !item.gameObject.activeInHierarchy)
            return false;

        var view = item.photonView;
        // Only room-owned views or the local player's own views are buried.
        if (view == null || view.ViewID <= 0 || !(view.IsRoomView || view.IsMine))
            return false;

        if (item is Backpack || item is MobItem)
            return false;

        var sticky = item.GetComponent<StickyItemComponent>();
        return sticky == null || sticky.stuckToCharacter == null;
    }

    // Settled rather than still falling through the sky.
    private static bool Resting(Item item)
    {
        if (!item.rig.isKinematic)
            return item.rig.IsSleeping() || item.rig.linearVelocity.magnitude < RestSpeed;

        // A kinematic one can still be sitting mid-air, so make sure there's ground under it before locking it down.
        var box = Box(item);
        // The ray starts 0.2 m above the item's lowest point and is 0.5 m long, so ground must lie
        // within 0.3 m below it.
        return Physics.Raycast(new Vector3(box.center.x, box.min.y + 0.2f, box.center.z), Vector3.down, 0.5f, Solid, QueryTriggerInteraction.Ignore);
    }

    // An item's solid outline from its own collider(s), or a small box around its centre when it has none. Also used for the mounds.
    internal static Bounds Box(Item item)
    {
        var found = false;
        // The first enabled solid collider replaces this box rather than being merged into it, so
        // the transform position doesn't stretch the outline.
        var box = new Bounds(item.transform.position, Vector3.zero);
        foreach (var c in item.GetComponentsInChildren<Collider>())
        {
            if (c == null || !c.enabled || c.isTrigger)
                continue;

            if (!found)
            {
                box = c.bounds;
                found = true;
            }
            else
            {
                box.Encapsulate(c.bounds);
            }
        }

        if (!found)
        {
            var c = item.Center();
            // The fallback is a 0.2 m cube.
            box = new Bounds(c, Vector3.one * 0.2f);
        }

        return box;
    }

    // Locks the item into the sand, sunk by half its height, and writes it into the list.
    private static void Bury(Item item, int id)
    {
        // When the list is full, new items stay loose, and the notice is written only once.
        if (Store.Count >= Most)
        {
            if (!_fullLogged)
            {
                _fullLogged = true;
                Plugin.Log.LogInfo($"{Tag} buried-item list full ({Most}), further items stay loose.");
            }
            return;
        }

        var box = Box(item);

        // Half the item's height, so it's hidden without everything ending up identically buried.
        var sink = Mathf.Clamp(box.extents.y, SinkMin, SinkMax);

        var wasKinematic = item.rig.isKinematic;
        var before = item.rig.position;
        var pos = before - Vector3.up * sink;
        item.SetKinematicNetworked(true, pos, item.rig.rotation);

        // The value is at least 1 mm, so its sign always survives. A negative value records that
        // the item was already kinematic, so 0.25 m on a kinematic item is stored as -250.
        var sinkMm = Mathf.Max(1, Mathf.RoundToInt(sink * 1000f));
        Store[id] = new Entry { Left = Digs, SinkMm = wasKinematic ? -sinkMm : sinkMm };
        _dirty = true;
        _buried++;
        Plugin.Detail($"{Tag} '{item.name}' (view {id}) buried {sink:0.00} m deep.");
    }

    private static void Prune()
    {
        // Runs backwards so RemoveAt doesn't skip the next entry.
        for (var i = FreedOrder.Count - 1; i >= 0; i--)
        {
            if (PhotonView.Find(FreedOrder[i]) == null)
            {
                Freed.Remove(FreedOrder[i]);
                FreedOrder.RemoveAt(i);
                _dirty = true;
            }
        }

        if (Store.Count == 0)
            return;

        Scratch.Clear();
        foreach (var kvp in Store)
        {
            var view = PhotonView.Find(kvp.Key);
            var item = view != null ? view.GetComponent<Item>() : null;
            // Items that were picked up or no longer exist leave the list.
            if (item == null || item.itemState != ItemState.Ground)
            {
                Scratch.Add(kvp.Key);
                continue;
            }

            // A buried item knocked loose gets locked down again once it has come to rest.
            if (item.rig != null && !item.rig.isKinematic && (item.rig.IsSleeping() || item.rig.linearVelocity.magnitude < RestSpeed))
                item.SetKinematicNetworked(true, item.rig.position, item.rig.rotation);
        }

        foreach (var id in Scratch)
        {
            Store.Remove(id);
            _dirty = true;
        }
    }

    private static void Flush()
    {
        _dirty = false;
        if (!PhotonNetwork.InRoom || PhotonNetwork.CurrentRoom == null)
            return;

        object value = null;
        // An empty list sends null, which removes the key from the room properties.
        if (Store.Count + FreedOrder.Count > 0)
        {
            // Layout: buried triples come first, then dug-out ids as { id, 0, 0 }.
            var arr = new int[(Store.Count + FreedOrder.Count) * 3];
            var i = 0;
            foreach (var kvp in Store)
            {
                arr[i++] = kvp.Key;
                arr[i++] = kvp.Value.Left;
                arr[i++] = kvp.Value.SinkMm;
            }
            foreach (var id in FreedOrder)
            {
                arr[i++] = id;
                arr[i++] = 0;
                arr[i++] = 0;
            }
            value = arr;
        }

        PhotonNetwork.CurrentRoom.SetCustomProperties(new Hashtable { { ListKey, value } }, null, null);
        _seen = value;
    }

    // --- Digging it out of the sand, from whoever takes the hit ---

    private static float _digAt = -10f;
    private static float _dugAt = -100f;

    // Asks for the dig: runs the original interaction when the item isn't buried, and digs it out (or asks the host to) when it is.
    internal static bool Interact(Item item, Character interactor)
    {
        // Only the local player's own press is handled here; every other interaction runs the
        // original.
        var left = interactor == null || !interactor.IsLocal ? 0 : LeftOf(item);
        if (left <= 0)
            return true;

        // One dig per press of the key - a held button would otherwise land several.
        if (Time.time - _digAt < DigGap)
            return false;
        _digAt = Time.time;

        var id = item.photonView.ViewID;
        // Hits left as this client expects them, counting presses the host hasn't confirmed yet.
        var predicted = FinalAscentHaboobMounds.Predicted(id, left);

        // Counts the finishing dig for the deed, once per item, so spamming the key doesn't stack it.
        if (predicted == 1 && (id != _dugId || Time.time - _dugAt > 5f))
        {
            _dugId = id;
            _dugAt = Time.time;
            FinalAscentWeatherApi.Deed("x.sand", 259, 1f);
        }

        if (predicted > 0)
            FinalAscentHaboobMounds.Mine(id, predicted - 1);

        if (Master)
        {
            HostDig(id, interactor);
        }
        else
        {
            // Only the host receives this, and it is sent reliably.
            PhotonNetwork.RaiseEvent(EventDig, new[] { Magic, id }, new RaiseEventOptions { Receivers = ReceiverGroup.MasterClient }, SendOptions.SendReliable);
        }

        // Buried items never get the normal pickup.
        return false;
    }

    // Host side of a dig: checks the range, counts the hit and lets the item back out on the last one.
    private static void HostDig(int id, Character who)
    {
        FinalAscentHaboob.Ensure();
        // A player who was just promoted may not have taken over the list yet.
        Adopt();
        if (!Store.TryGetValue(id, out var entry))
            return;

        var view = PhotonView.Find(id);
        var item = view != null ? view.GetComponent<Item>() : null;
        if (item == null || item.rig == null)
        {
            Store.Remove(id);
            _dirty = true;
            return;
        }

        // Can't dig up something out of reach.
        if (who != null && Vector3.Distance(who.Center, item.transform.position) > DigReach)
            return;

        entry.Left--;
        _dirty = true;
        // Setting this to zero makes the next tick send the list at once instead of waiting out
        // FlushEvery.
        _flushAt = 0f;

        // Drops the mound the player pressed on.
        FinalAscentHaboobMounds.Echo(id, entry.Left);

        // Still buried: keep the count.
        if (entry.Left > 0)
        {
            Store[id] = entry;
            return;
        }

        Store.Remove(id);
        Free(id);

        // Lifted back out by as deep as it was sunk, and left kinematic only if it was before.
        var pop = Mathf.Abs(entry.SinkMm) / 1000f + Lift;
        item.SetKinematicNetworked(entry.SinkMm < 0, item.rig.position + Vector3.up * pop, item.rig.rotation);
        Plugin.Log.LogInfo($"{Tag} '{item.name}' (view {id}) dug out.");
    }

    // A buried item can't be picked up - the host refuses it.
    internal static bool Pickup(Item item, PhotonView characterView)
    {
        // Non-hosts let the request through; the host makes the decision.
        if (!Master || item == null || item.photonView == null)
            return true;

        Adopt();
        if (!Store.ContainsKey(item.photonView.ViewID))
            return true;

        var who = characterView != null ? characterView.GetComponent<Character>() : null;
        if (who != null && who.player != null && who.player.photonView != null)
            item.photonView.RPC("DenyPickupRPC", who.player.photonView.Owner);

        return false;
    }

    // --- The pickup prompt ---

    private static readonly Dictionary<int, string> Prompts = new Dictionary<int, string>();
    private static string _promptText;

    // Swaps the prompt's words for the dig text while an item is still buried, with how far through the digging it is.
    internal static void Prompt(Item item, ref string text)
    {
        if (!Shown(item, out var left))
            return;

        var template = FinalAscentText.Get("weather.x.dig");
        // The formatted texts are cached per template and cleared when the text changes.
        if (template != _promptText)
        {
            _promptText = template;
            Prompts.Clear();
        }

        // Hits already done. With 3 left, this gives 2 of 5, passed as {0} and {1}.
        var hit = Mathf.Clamp(Digs - left, 0, Digs);
        if (!Prompts.TryGetValue(hit, out var shown))
        {
            // A template that won't format is shown as it stands.
            try { shown = string.Format(template, hit, Digs); }
            catch (FormatException) { shown = template; }
            Prompts[hit] = shown;
        }

        text = shown;
    }
}

// The dig, instead of the normal pickup.
[HarmonyPatch(typeof(Item), nameof(Item.Interact))]
[HarmonyPriority(Priority.Low)]
internal static class FinalAscentHaboobDig
{
    // Registers the dig event receiver when the patch is applied.
    private static bool Prepare()
    {
        // Prepare always returns true, so the patch still applies if the listener fails to
        // register.
        try { FinalAscentHaboobItems.Listen(); }
        catch (Exception e) { Plugin.Log.LogWarning($"[FinalAscent] Haboob: dig listener not ready yet ({e.Message})."); }

        return true;
    }
    /// <summary>
    /// If an earlier prefix already skipped the original, it stays skipped. Otherwise the original
    /// runs only when Interact returns true.
    /// </summary>
    private static bool Prefix(Item __instance, Character interactor, bool __runOriginal) => !__runOriginal || FinalAscentHaboobItems.Interact(__instance, interactor);
}

// The host refuses buried items, so no one can grab one by looking at it.
[HarmonyPatch(typeof(Item), nameof(Item.RequestPickup))]
internal static class FinalAscentHaboobPickup
{
    private static bool Prefix(Item __instance, PhotonView characterView, bool __runOriginal) => !__runOriginal || FinalAscentHaboobItems.Pickup(__instance, characterView);
}

// The prompt says Dig instead of Take while an item is still buried.
[HarmonyPatch(typeof(Item), nameof(Item.GetInteractionText))]
internal static class FinalAscentHaboobPrompt
{
    private static void Postfix(Item __instance, ref string __result) => FinalAscentHaboobItems.Prompt(__instance, ref __result);
}
