/*
 * Removes remote clients that cannot take part in the current Final Ascent run, and tells the
 * removed client why. Frame handles both sides. On every client it forgets old kicks when the room
 * changes and shows any kick record aimed at the local player. On the master it advances queued
 * kicks, then, at most once per second of unscaled time, checks each remote player's reported
 * level and mod biomes. Each removal is announced through one room property holding
 * "actor|reason". Heard remembers which record the master itself wrote, so ShowKickNotice can make
 * a still-loading client leave on its own.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using Photon.Pun;
using Photon.Realtime;
using UnityEngine;
using Zorro.Core;

namespace TrueFinalAscent;

/// A PEAK client without True Final Ascent 3.0.0 must not be drawn in:
/// without the Builder it would build nothing and stand inside an
/// empty room. Late joiners included - checked once a second
/// while the run lasts
#nullable enable
internal static class FinalAscentChainGate
{
    private const string Tag = "[FinalAscent]";

    /// <summary>
    /// Holds only the latest kick record. FinalAscentRoom.Publish sets it to null when a new run
    /// starts.
    /// </summary>
    internal const string KickKey = "FAbx";

    /// <summary>
    /// A reason starting with this prefix names a missing mod biome. Any other reason text is shown
    /// as the required version.
    /// </summary>
    private const string ModReason = "mod:";

    /// <summary>
    /// Maps an actor number to the unscaled time of its last kick. Within 10 seconds the same actor
    /// is not kicked again.
    /// </summary>
    private static readonly Dictionary<int, float> Kicked = new();
    private static string? _room;
    /// <summary>
    /// The last kick record this client acted on, so each record raises its toast only once.
    /// </summary>
    private static string? _kickSeen;
    /// <summary>
    /// The unscaled time before which the master skips the player check.
    /// </summary>
    private static float _checkAt;

    /// <summary>
    /// Holds "roomName\nrecord" for the last kick record received from the master, so a matching
    /// text from another room does not count.
    /// </summary>
    private static string? _hostWrote;

    /// Kicks are master only - must never veto the host's own
    /// confirmation build
    internal static void Frame()
    {
        if (!PhotonNetwork.InRoom || PhotonNetwork.CurrentRoom == null) return;
        // Actor numbers are only meaningful within one room, so the kick memory is cleared
        // whenever the room name changes.
        if (_room != PhotonNetwork.CurrentRoom.Name)
        {
            _room = PhotonNetwork.CurrentRoom.Name;
            Kicked.Clear();
        }
        // Runs before the master test so that every client, the host included, reacts to a record
        // naming itself.
        ShowKickNotice();

        if (!PhotonNetwork.IsMasterClient) return;

        // Queued kicks advance on every call; only the check below is throttled.
        FinalAscentKick.Frame();

        var chainRun = FinalAscentChain.Active;
        // A ruled run is Final Ascent without the chain and outside the daily run, and it uses the
        // mod-rules check instead of the level check.
        var ruledRun = !chainRun && FinalAscent.Active && !FinalAscentDaily.Running;
        if (!(chainRun || ruledRun)
            || !FinalAscentPlace.InRun()
            || Time.unscaledTime < _checkAt) return;
        // For example, a pass at t=12.3 sets the next allowed pass at 13.3.
        _checkAt = Time.unscaledTime + 1f;

        if (ruledRun)
        {
            KickMissingRuled();
            return;
        }

        // The required level is the chain's own need, raised to at least 5 when any mod biome
        // rises. For example, Needs=3 with AnyRise gives 5, and hidden places then lift it to 17.
        var needs = Mathf.Max(FinalAscentChain.Needs(FinalAscentChain.Run),
            FinalAscentModBiomes.AnyRise ? 5 : 0);
        // Cursed subs need the scenery dicts too
        if (FinalAscentChain.HiddenPlaces.Count > 0) needs = Mathf.Max(needs, 17);
        foreach (var p in PhotonNetwork.PlayerList)
        {
            if (p == null || p.IsLocal || p.IsInactive || FinalAscentPropGuard.Foreign(p)) continue;
            var tfa = FinalAscentVersions.VersionOf(p);
            // A player reporting an empty version string is not checked here, and an actor whose
            // kick is already queued is not kicked twice.
            if (tfa.Length == 0 || FinalAscentKick.IsPending(p.ActorNumber)) continue;
            if (Kicked.TryGetValue(p.ActorNumber, out var until) && Time.unscaledTime - until < 10f) continue;
            var tooOld = FinalAscentChain.LevelOf(p) < needs;
            // Mods are checked only when the level is high enough, so a client that is too old
            // gets the version reason rather than a mod reason.
            var missing = tooOld ? null : FinalAscentModBiomes.FirstMissing(p, FinalAscentChain.Run);
            if (!tooOld && missing == null) continue;
            Kicked[p.ActorNumber] = Time.unscaledTime;
            // The record is written before the removal, so the client can read its reason. For
            // example, actor 4 missing mod X gives "4|mod:X", and a client that is too old gives
            // "4|3.0.0".
            PhotonNetwork.CurrentRoom.SetCustomProperties(new ExitGames.Client.Photon.Hashtable
            {
                { KickKey, p.ActorNumber + "|" + (missing != null ? ModReason + missing : "3.0.0") }
            });
            var who = FinalAscentMapTransfer.Clean(p.NickName ?? "");
            if (missing != null)
            {
                Plugin.Log.LogWarning(Tag + " TFA Builder: " + who + " removed - mod biome " + missing + " is missing or has a different version.");
                FinalAscentRunToast.Warn("chain.toast.kickedmod", who, FinalAscentModBiomes.Describe(missing));
            }
            else
            {
                Plugin.Log.LogWarning(Tag + " TFA Builder: " + who + " removed - True Final Ascent " + tfa + " cannot build the chain.");
                FinalAscentRunToast.Warn("chain.toast.kickedhost", who, tfa);
            }
            // Removal either happens now or is queued in FinalAscentKick until the player is
            // registered.
            FinalAscentKick.Remove(p);
        }
    }

    /// A client without the ruleset or art of the chosen mods cannot
    /// build the run - remove it
    private static void KickMissingRuled()
    {
        var need = FinalAscentModBiomes.RuledClassic();
        // When no mod biome carries stage rules, nobody can miss one, so the check ends here.
        if (need.Count == 0) return;
        foreach (var p in PhotonNetwork.PlayerList)
        {
            if (p == null || p.IsLocal || p.IsInactive || FinalAscentPropGuard.Foreign(p)) continue;
            if (FinalAscentVersions.VersionOf(p).Length == 0 || FinalAscentKick.IsPending(p.ActorNumber)) continue;
            if (Kicked.TryGetValue(p.ActorNumber, out var until) && Time.unscaledTime - until < 10f) continue;
            var missing = FinalAscentModBiomes.FirstMissingRuled(p, need);
            if (missing == null) continue;
            Kicked[p.ActorNumber] = Time.unscaledTime;
            // This produces the same "actor|mod:name" format as the chain check, so ShowKickNotice
            // treats both alike.
            PhotonNetwork.CurrentRoom.SetCustomProperties(new ExitGames.Client.Photon.Hashtable
            {
                { KickKey, p.ActorNumber + "|mod:" + missing }
            });
            var who = FinalAscentMapTransfer.Clean(p.NickName ?? "");
            Plugin.Log.LogWarning(Tag + " FINAL ASCENT: " + who + " removed - mod biome " + missing + " with stage rules is missing or has a different version.");
            FinalAscentRunToast.Warn("chain.toast.kickedmod", who, FinalAscentModBiomes.Describe(missing));
            FinalAscentKick.Remove(p);
        }
    }

    /// Anyone - sees what the host enforced. The Photon
    /// KickedState alone shows nothing useful.
    /// "mod:Name" instead of a version tells them they have the
    /// mod but it is not in this ascent
    internal static void Heard(Room room, int sender, ExitGames.Client.Photon.Hashtable props)
    {
        // Accepts the record only when the sender is the current master and the value is a string.
        // The room name is stored with it.
        if (sender > 0 && sender == room.MasterClientId && props.TryGetValue(KickKey, out var kic)
            && kic is string rec) _hostWrote = room.Name + "\n" + rec;
    }

    private static void ShowKickNotice()
    {
        var rec = PhotonNetwork.CurrentRoom.CustomProperties != null
            && PhotonNetwork.CurrentRoom.CustomProperties.TryGetValue(KickKey, out var kic)
            ? kic as string : null;
        // An unchanged record returns here, so the toast is not repeated every frame.
        if (rec == null || rec == _kickSeen) return;
        _kickSeen = rec;
        var bar = rec.IndexOf('|');
        // The record needs a numeric actor before the '|'. Records that name another actor still
        // get stored as seen and are then ignored.
        if (bar <= 0 || !int.TryParse(rec.Substring(0, bar), out var actor)
            || PhotonNetwork.LocalPlayer == null || actor != PhotonNetwork.LocalPlayer.ActorNumber) return;
        var why = rec.Substring(bar + 1);
        // Uses the swap wording when no chain is active and the room variants give no InLine
        // result; otherwise it uses the chain wording.
        if (why.StartsWith(ModReason))
            FinalAscentRunToast.Warn(!FinalAscentChain.Active && FinalAscentChain.InLine(FinalAscentMapCache.RoomVariants()) == null
                ? "swap.toast.kickedmodself" : "chain.toast.kickedmodself",
                FinalAscentModBiomes.Describe(why.Substring(ModReason.Length)));
        else
            FinalAscentRunToast.Warn("chain.toast.kicked", why);
        // Leaves the room only for a record the master wrote in this room while no local PEAK
        // player exists yet. A spawned client only gets the toast here.
        if (_hostWrote == PhotonNetwork.CurrentRoom.Name + "\n" + rec && Player.localPlayer == null)
        {
            Plugin.Log.LogWarning(Tag + " Removed by the host before spawn (" + why + ") - leaving the room.");
            NetworkConnector.ChangeConnectionState<KickedState>();
        }
    }
}
