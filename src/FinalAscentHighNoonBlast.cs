using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;
using ExitGames.Client.Photon;
using HarmonyLib;
using Photon.Pun;
using Photon.Realtime;
using UnityEngine;

namespace TrueFinalAscent;

// Tracks the dynamite that rigged luggage spawned, shares the view ids through
// a room property and softens the Injury part of its blast.
internal static class FinalAscentHighNoonBlast
{
    private const string Tag = "[FinalAscent] High Noon:";
    internal const string RoomKey = "APXEND";
    // How many view ids the room property keeps.
    private const int Keep = 48;
    private const float LookEvery = 0.25f;
    private static string _rawSeen;
    private static bool _dirty;
    private static float _nextLook;
    private static readonly List<int> _mine = new();
    private static readonly List<int> _room = new();
    private static readonly HashSet<int> _known = new();
    internal static bool Softening;

    // The share of the Injury blast that is kept, by the event's level.
    internal static float InjuryShare =>
        FinalAscentFierce.Pick(FinalAscentHighNoon.Level, 0.1f, 0.15f, 0.2f, 0.25f);

    /// <summary>
    /// Clears local ids, the room cache and the Softening flag. The room property itself is not
    /// rewritten.
    /// </summary>
    internal static void Forget()
    {
        _mine.Clear();
        _room.Clear();
        _known.Clear();
        _rawSeen = null;
        _dirty = false;
        Softening = false;
    }

    internal static bool IsSoft(int view)
    {
        // Refreshes from the room property so ids written by the master count here too.
        Read();
        return _known.Contains(view);
    }

    // Called right after rigged luggage spawned: every fresh dynamite is
    // marked and armed, and the room property is rewritten.
    internal static void Note(List<PhotonView> made)
    {
        Read();
        int noted = 0;
        foreach (PhotonView view in made)
        {
            // Skips nulls, non-dynamite items and ids already known, so the same view is never
            // noted twice.
            if (view == null || view.GetComponent<Dynamite>() == null || _known.Contains(view.ViewID))
            {
                continue;
            }

            _mine.Add(view.ViewID);
            Arm(view);
            noted++;
        }

        if (noted == 0)
        {
            return;
        }

        // Only the newest Keep own ids are kept, and the oldest are dropped first.
        while (_mine.Count > Keep)
        {
            _mine.RemoveAt(0);
        }

        // _dirty forces Read to rebuild the merged list even when the room string is unchanged, so
        // fresh own ids join _room.
        _dirty = true;
        Read();
        if (PhotonNetwork.InRoom && PhotonNetwork.CurrentRoom != null)
        {
            StringBuilder raw = new();
            // Writes only the last Keep entries of the merged list. With 60 entries, indices 12 to
            // 59 are written.
            for (int i = Mathf.Max(0, _room.Count - Keep); i < _room.Count; i++)
            {
                if (raw.Length > 0)
                {
                    raw.Append(',');
                }

                raw.Append(_room[i].ToString(CultureInfo.InvariantCulture));
            }

            PhotonNetwork.CurrentRoom.SetCustomProperties(new Hashtable { { RoomKey, raw.ToString() } });
        }

        Plugin.Log.LogInfo($"{Tag} {noted} dynamite armed to blow on impact ({InjuryShare * 100f:0} % Injury).");
    }

    // Dynamite known from the room property gets the fuse as soon as its view
    // is found on this client.
    internal static void Tick()
    {
        // Throttled to every LookEvery seconds of unscaled time, so a changed timeScale does not
        // stall the lookups.
        if (Time.unscaledTime < _nextLook)
        {
            return;
        }

        _nextLook = Time.unscaledTime + LookEvery;
        Read();
        for (int i = 0; i < _room.Count; i++)
        {
            PhotonView view = PhotonView.Find(_room[i]);
            if (view != null)
            {
                Arm(view);
            }
        }
    }

    private static void Arm(PhotonView view)
    {
        // Adds at most one fuse per dynamite, so repeated calls from Note and Tick are harmless.
        if (view.GetComponent<Dynamite>() != null && view.GetComponent<FinalAscentHighNoonFuse>() == null)
        {
            view.gameObject.AddComponent<FinalAscentHighNoonFuse>();
        }
    }

    private static void Read()
    {
        string raw = null;
        if (PhotonNetwork.InRoom && PhotonNetwork.CurrentRoom != null)
        {
            Hashtable props = PhotonNetwork.CurrentRoom.CustomProperties;
            raw = props != null && props.TryGetValue(RoomKey, out object value) ? value as string : null;
        }

        // Re-parses only when the property string changed or own ids were added.
        if (raw == _rawSeen && !_dirty)
        {
            return;
        }

        _rawSeen = raw;
        _dirty = false;
        _room.Clear();
        _known.Clear();
        if (!string.IsNullOrEmpty(raw))
        {
            foreach (string part in raw.Split(','))
            {
                // Unparsable and duplicate entries are dropped. Room order is kept, and own ids
                // not yet listed are appended after it.
                if (int.TryParse(part, NumberStyles.Integer, CultureInfo.InvariantCulture, out int view) && _known.Add(view))
                {
                    _room.Add(view);
                }
            }
        }

        foreach (int view in _mine)
        {
            if (_known.Add(view))
            {
                _room.Add(view);
            }
        }
    }

    // The Injury parts of the blast (main status and additional statuses) are
    // scaled down to the level's share; other statuses keep their amount.
    internal static void Soften(AOE aoe)
    {
        // An AOE with an illegalStatus set is left unchanged.
        if (!string.IsNullOrEmpty(aoe.illegalStatus))
        {
            return;
        }

        float full = aoe.statusAmount;
        float share = InjuryShare;
        // Additional statuses without an override use the full amount.
        if (aoe.addtlStatus != null && aoe.addtlStatus.Length > 0)
        {
            // Overrides are padded with the full amount up to the length of addtlStatus, so every
            // index exists before it is scaled.
            aoe.addlStatusAmountOverrides ??= new List<float>();
            List<float> overrides = aoe.addlStatusAmountOverrides;
            while (overrides.Count < aoe.addtlStatus.Length)
            {
                overrides.Add(full);
            }

            for (int i = 0; i < aoe.addtlStatus.Length; i++)
            {
                if (aoe.addtlStatus[i] == CharacterAfflictions.STATUSTYPE.Injury)
                {
                    overrides[i] *= share;
                }
            }
        }

        if (aoe.statusType == CharacterAfflictions.STATUSTYPE.Injury)
        {
            // With statusAmount 0.5 and share 0.2, the Injury amount becomes 0.1.
            aoe.statusAmount = full * share;
        }
    }
}

// The fuse: a marked dynamite lying on the ground explodes on a hard enough
// hit against terrain, detonated by its owner for every client.
internal sealed class FinalAscentHighNoonFuse : MonoBehaviour
{
    private const float Arm = 0.2f;
    private const float MinHit = 1f;
    private Item _item;
    private float _since;
    private bool _done;

    private void Awake()
    {
        _item = GetComponent<Item>();
        _since = Time.time;
    }

    private void OnCollisionEnter(Collision hit)
    {
        // Only the owner detonates, and only while the item lies on the ground. It waits Arm
        // seconds after the fuse was added. Hits slower than MinHit are ignored, compared squared
        // to avoid a root.
        if (_done || _item == null || _item.photonView == null || !_item.photonView.IsMine
            || _item.itemState != ItemState.Ground || Time.time < _since + Arm
            || hit.collider == null || hit.relativeVelocity.sqrMagnitude < MinHit * MinHit)
        {
            return;
        }

        Collider other = hit.collider;
        // Luggage, items and characters are not ground.
        if (other.GetComponentInParent<Luggage>() != null || other.GetComponentInParent<Item>() != null
            || other.GetComponentInParent<Character>() != null)
        {
            return;
        }

        // A view no longer in the known set drops its fuse and stays a plain dynamite.
        if (!FinalAscentHighNoonBlast.IsSoft(_item.photonView.ViewID))
        {
            Destroy(this);
            return;
        }

        // Set before the RPC so a second contact cannot explode it twice.
        _done = true;
        Plugin.Detail($"[FinalAscent] High Noon: dynamite {_item.photonView.ViewID} hit the ground at {FinalAscentBuilder.Fmt(transform.position)} - boom.");
        // RpcTarget.All runs the explosion on this client as well before the network destroy.
        _item.photonView.RPC("RPC_Explode", RpcTarget.All);
        PhotonNetwork.Destroy(gameObject);
    }
}

// Dynamite spawned from rigged luggage is noted by the master client.
[HarmonyPatch(typeof(Spawner), "SpawnItems")]
internal static class FinalAscentHighNoonDynamiteNote
{
    private static void Postfix(Spawner __instance, System.Collections.Generic.List<PhotonView> __result)
    {
        // Only the master, or an offline player, notes dynamite, so the room property has one
        // writer.
        if (__result == null || __result.Count == 0 || __instance == null || !FinalAscentHighNoon.IsRigged(__instance)
            || (PhotonNetwork.InRoom && !PhotonNetwork.IsMasterClient))
        {
            return;
        }

        FinalAscentHighNoonBlast.Note(__result);
    }
}

// While a noted dynamite explodes, its AOE is softened and the blast is
// credited to the event.
[HarmonyPatch(typeof(Dynamite), "RPC_Explode")]
internal static class FinalAscentHighNoonDynamiteBlast
{
    private static void Prefix(Dynamite __instance)
    {
        if (__instance != null && __instance.photonView != null && FinalAscentHighNoonBlast.IsSoft(__instance.photonView.ViewID))
        {
            // Softening is true only during RPC_Explode. Any AOE enabled meanwhile is treated as
            // this blast.
            FinalAscentHighNoonBlast.Softening = true;
            FinalAscentBlastSource.Pending = FinalAscentFierce.Of("cactusrain");
        }
    }

    private static void Finalizer()
    {
        // A finalizer runs even when RPC_Explode throws, so the flags never leak into later
        // blasts.
        FinalAscentHighNoonBlast.Softening = false;
        FinalAscentBlastSource.Pending = null;
    }
}

/// <summary>
/// A prefix, so the amounts are softened before the AOE's own OnEnable uses them.
/// </summary>
[HarmonyPatch(typeof(AOE), "OnEnable")]
internal static class FinalAscentHighNoonBlastAoe
{
    private static void Prefix(AOE __instance)
    {
        if (FinalAscentHighNoonBlast.Softening && __instance != null)
        {
            FinalAscentHighNoonBlast.Soften(__instance);
        }
    }
}
