/*
 * Inspects each incoming Photon properties-changed event through a Harmony prefix on
 * LoadBalancingClient.OnEvent, which runs before the client applies the event. Inspect tracks the
 * room name, counts events for diagnostic logging, and sends player-property writes to PlayerWrite
 * and room-property writes to FinalAscentChainGate.Heard and RoomWrite. PlayerWrite maintains the
 * Tainted set that Foreign answers from, and both rely on the room name in _room. Warnings from
 * both kinds of write share one cap of twenty.
 */
using System;
using System.Collections.Generic;
using ExitGames.Client.Photon;
using HarmonyLib;
using Photon.Pun;
using Photon.Realtime;

namespace TrueFinalAscent
{
    using Player = Photon.Realtime.Player;
    // Watches event 253 (properties changed): a player writing another player's FA values, or a
    // non-host writing FA room values, is logged and noted in the daily run. Receiving is never aborted.
    internal static class FinalAscentPropGuard
    {
        private const string Tag = "[FinalAscent]";

        internal const byte PropertiesChanged = 253;
        /// <summary>
        /// Parameter keys inside the event: the target actor number, absent for room properties,
        /// and the table of changed properties.
        /// </summary>
        private const byte TargetActor = 253;
        private const byte Properties = 251;

        private static bool _firstLogged;
        private static bool _summaryLogged;
        private static int _seen;
        private static int _withSender;
        private static int _selfWritten;
        private static int _unknown;
        /// <summary>
        /// Shared cap for the warnings of PlayerWrite and RoomWrite; notes to the daily run are not
        /// capped.
        /// </summary>
        private const int MostWarnings = 20;
        private static int _warned;
        private static bool _failed;

        /// <summary>
        /// Only these keys count as FA values; writes that touch none of them are ignored.
        /// </summary>
        private static readonly string[] PlayerKeys = { "FAdok", "FAdid", "FAon", "FAdst", "FAver", "FAbk", "FAmb", "APOST", "FAram", "FAvram" };
        private static readonly string[] RoomKeys = { "FAdt0", "FAdt1", "FAdtk" };

        // Actors whose FA values another player wrote in the current room. An actor leaves the set when
        // it rewrites its own FA values; the set is cleared when the room changes.
        private static readonly HashSet<int> Tainted = new HashSet<int>();
        private static string _room = "";

        // Whether another player's FA values in the current room were written by someone else.
        internal static bool Foreign(Player who)
        {
            // The local player is never foreign, and a set built in another room is ignored by
            // comparing the current room name with _room.
            if (who == null || who.IsLocal || Tainted.Count == 0)
            {
                return false;
            }
            Room room = PhotonNetwork.CurrentRoom;
            return room != null && room.Name == _room && Tainted.Contains(who.ActorNumber);
        }

        internal static void Inspect(LoadBalancingClient client, EventData data)
        {
            Room room = client != null ? client.CurrentRoom : null;
            if (room == null)
            {
                return;
            }
            // Actor numbers are assigned per room: a changed room name clears the set.
            string name = room.Name ?? "";
            if (name != _room)
            {
                _room = name;
                Tainted.Clear();
            }
            // A missing or non-int target counts as 0, which sends the event down the room branch.
            int target = data[TargetActor] is int changed ? changed : 0;
            int sender = data.Sender;
            // Counted before the property check, so events without properties still show in the
            // summary.
            Count(sender, target, client.LocalPlayer);
            if (!(data[Properties] is Hashtable props) || props.Count == 0)
            {
                return;
            }
            if (target > 0)
            {
                PlayerWrite(client, sender, target, props);
            }
            else
            {
                FinalAscentChainGate.Heard(room, sender, props);
                RoomWrite(room, sender, props);
            }
        }

        private static void PlayerWrite(LoadBalancingClient client, int sender, int target, Hashtable props)
        {
            string keys = Keys(props, PlayerKeys);
            if (keys.Length == 0)
            {
                return;
            }
            // A write by the owner only clears their taint; nothing is noted.
            if (sender == target)
            {
                // A player rewriting their own FA values counts again.
                if (Tainted.Remove(target))
                {
                    Plugin.Log.LogInfo($"{Tag} Actor {target} rewrote their own FA values ({keys}) - " +
                                       "counts again by their own statement.");
                }
                return;
            }
            // Writes whose sender is 0 or below cannot be attributed, so they are neither noted
            // nor tainted.
            if (sender <= 0)
            {
                return;
            }
            // When the local player is the target, FinalAscentDailyRun.Reshare runs, and
            // FinalAscentApoStats.Reshare too when APOST was written, instead of tainting; the
            // local actor never enters Tainted.
            bool subject = client.LocalPlayer != null && client.LocalPlayer.ActorNumber == target;
            if (_warned < MostWarnings)
            {
                _warned++;
                Plugin.Log.LogWarning($"{Tag} Actor {sender} wrote FA values ({keys}) of actor {target}" +
                                      (subject ? " (this player) - being rewritten at once." : " - until rewritten by its owner, treated as non-consenting and not online."));
            }
            FinalAscentDailyRun.AddNote("foreignprops", "keys=" + keys + (subject ? " target=reporter" : ""));
            if (subject)
            {
                FinalAscentDailyRun.Reshare("Actor " + sender);
                if (props.ContainsKey("APOST"))
                {
                    FinalAscentApoStats.Reshare();
                }
                return;
            }
            Tainted.Add(target);
        }

        private static void RoomWrite(Room room, int sender, Hashtable props)
        {
            if (sender <= 0 || sender == room.MasterClientId)
            {
                return; // the host may write room values
            }
            string keys = Keys(props, RoomKeys);
            if (keys.Length == 0)
            {
                return;
            }
            if (_warned < MostWarnings)
            {
                _warned++;
                Plugin.Log.LogWarning($"{Tag} Actor {sender} (not the host {room.MasterClientId}) wrote room values " + keys +
                                      " - the host keeps its own.");
            }
            // One note per key written, e.g. "FAdt0,FAdtk" adds two notes.
            foreach (string key in keys.Split(','))
            {
                FinalAscentDailyRun.AddNote("roomwrite", "key=" + key);
            }
        }

        /// <summary>
        /// Returns the wanted keys present in props, comma-joined in the order of wanted, or an
        /// empty string when there are none; props holding FAon and FAdid give "FAdid,FAon".
        /// </summary>
        private static string Keys(Hashtable props, string[] wanted)
        {
            string keys = "";
            foreach (string key in wanted)
            {
                if (props.ContainsKey(key))
                {
                    keys = keys.Length == 0 ? key : keys + "," + key;
                }
            }
            return keys;
        }

        // The log shows whether event 253 arrives with a sender and a target at all - the first event,
        // then a summary after fifty events.
        private static void Count(int sender, int target, Player local)
        {
            // After the summary at the fiftieth event, counting stops for the rest of the process.
            if (_summaryLogged)
            {
                return;
            }
            _seen++;
            if (sender > 0)
            {
                _withSender++;
                if (sender == target)
                {
                    _selfWritten++;
                }
            }
            else
            {
                _unknown++;
            }
            if (!_firstLogged)
            {
                _firstLogged = true;
                Plugin.Log.LogInfo($"{Tag} Event 253 (properties): first receipt - sender {sender}, target {target}, " +
                                   $"own actor {(local != null ? local.ActorNumber : -1)}.");
            }
            if (_seen >= 50)
            {
                _summaryLogged = true;
                Plugin.Log.LogInfo($"{Tag} Event 253: {_seen} received, sender set for {_withSender} " +
                                   $"({_selfWritten} of them own player values), unknown for {_unknown}.");
            }
        }

        /// <summary>
        /// Logs only the first exception from Inspect; later ones are caught by the prefix and not
        /// logged.
        /// </summary>
        internal static void Failed(Exception ex)
        {
            if (_failed)
            {
                return;
            }
            _failed = true;
            Plugin.Log.LogWarning($"{Tag} Properties checker: {ex.Message} - further errors stay silent.");
        }
    }

    [HarmonyPatch(typeof(LoadBalancingClient), "OnEvent")]
    internal static class FinalAscentPropGuardEvent
    {
        /// <summary>
        /// Runs before OnEvent for every event but inspects only the properties-changed code;
        /// exceptions are caught here, so the original OnEvent still runs.
        /// </summary>
        private static void Prefix(LoadBalancingClient __instance, EventData photonEvent)
        {
            if (photonEvent == null || photonEvent.Code != FinalAscentPropGuard.PropertiesChanged)
            {
                return;
            }
            try
            {
                FinalAscentPropGuard.Inspect(__instance, photonEvent);
            }
            catch (Exception ex)
            {
                FinalAscentPropGuard.Failed(ex);
            }
        }
    }
}
