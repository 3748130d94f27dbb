/*
 * Keeps the Apocalypse choice locally and syncs it through one Photon room property: Choose saves
 * and publishes a local change, Claim fills an empty room key, and Adopt pulls a changed room
 * value into the local choice. Harmony patches attach a label to the ascent UI, publish the
 * related settings at game start and log the outcome on island load.
 */
using ExitGames.Client.Photon;
using HarmonyLib;
using Photon.Pun;
using Photon.Realtime;

namespace TrueFinalAscent
{
    /// <summary>
    /// The Apocalypse choice. It is kept locally and published to the room, and the room's
    /// value wins whenever there is one. Daily runs never use it.
    /// </summary>
    internal static class FinalAscentApocalypse
    {
        private const string Tag = "[FinalAscent]";
        /// <summary>
        /// Custom property key under which the choice is stored in the Photon room.
        /// </summary>
        internal const string RoomKey = "APO";
        internal const bool Shipped = true;

        /// <summary>
        /// _seen is the last room value Adopt took and _everSeen is whether it has taken one; both
        /// stay false until a room value first appears.
        /// </summary>
        private static bool _seen;
        private static bool _everSeen;

        internal static bool Wanted { get; private set; }

        internal static bool Active
        {
            get
            {
                if (FinalAscentDaily.Running) return false;
                return FromRoom(out bool value) ? value : Wanted;
            }
        }

        internal static bool FromRoom(out bool value)
        {
            value = false;
            if (!PhotonNetwork.InRoom || PhotonNetwork.CurrentRoom == null || PhotonNetwork.CurrentRoom.CustomProperties == null)
                return false;
            // A missing key or a value that is not a bool counts as no room value, and value stays
            // false.
            if (!PhotonNetwork.CurrentRoom.CustomProperties.TryGetValue(RoomKey, out object stored) || !(stored is bool))
                return false;
            value = (bool)stored;
            return true;
        }

        internal static void Restore(bool on)
        {
            Wanted = on;
        }

        internal static void Choose(bool on)
        {
            // Skips the save, publish and log only when nothing would change: the choice already
            // matches and the last adopted room value matches too.
            if (Wanted == on && _everSeen && _seen == on) return;
            Wanted = on;
            FinalAscentSetupMemory.Save();
            Publish();
            Plugin.Log.LogInfo($"{Tag} Apocalypse mode {(on ? "ON" : "OFF")} - applies to every run that starts from this room.");
        }

        private static void Publish()
        {
            // Outside a room only the local choice and its save take effect.
            if (!PhotonNetwork.InRoom || PhotonNetwork.CurrentRoom == null) return;
            Room room = PhotonNetwork.CurrentRoom;
            var props = new Hashtable();
            props.Add(RoomKey, Wanted);
            room.SetCustomProperties(props);
        }

        // Writes the local choice to the room only when the room has none yet.
        internal static void Claim()
        {
            if (FromRoom(out _)) return;
            Publish();
        }

        // Takes the room's value; true when that changed the local choice.
        internal static bool Adopt()
        {
            if (!FromRoom(out bool value)) return false;
            // A room value already handled is ignored, so after a local Choose the same unchanged
            // room value is not applied again on later calls.
            if (_everSeen && _seen == value) return false;
            _everSeen = true;
            _seen = value;
            // The room value is recorded as seen even when it already equals the local choice;
            // only a real change is logged and reported.
            if (Wanted == value) return false;
            Wanted = value;
            Plugin.Log.LogInfo($"{Tag} Apocalypse mode adopted from the room: {(value ? "ON" : "OFF")}.");
            return true;
        }
    }

    [HarmonyPatch(typeof(AscentUI), "Start")]
    internal static class FinalAscentApocalypseLabelPatch
    {
        private static void Postfix(AscentUI __instance)
        {
            if (__instance == null || __instance.text == null) return;
            FinalAscentApocalypseLabel.Attach(__instance.text);
        }
    }

    [HarmonyPatch(typeof(BoardingPass), "StartGame")]
    internal static class FinalAscentApocalypseStartPublish
    {
        private static bool Prefix(bool __runOriginal)
        {
            // With Apocalypse off locally the start goes ahead untouched and no Apocalypse
            // settings are written.
            if (!FinalAscentApocalypse.Wanted) return true;
            FinalAscentSpecialModes.Normalize();
            // While the original is due to run on a non-daily start, StartGame is skipped
            // entirely, with nothing published, until FinalAscentBallMode.AllKnow() reports true.
            if (__runOriginal && !FinalAscentSetupWindow.DailyRun && !FinalAscentBallMode.AllKnow()) return false;

            FinalAscentApoLevel.Publish();
            FinalAscentApoPicks.Publish();
            FinalAscentSize.PublishSpecial();
            FinalAscentPerma.Publish();
            FinalAscentChaos.Publish();
            FinalAscentRapidfire.Publish();
            Plugin.Log.LogInfo("[FinalAscent] Starter's Apocalypse settings written to the room: " +
                $"level {FinalAscentApoLevel.Chosen}, manual {FinalAscentApoLevel.ManualWanted}, " +
                $"permanent mode {FinalAscentSize.SpecialChosen}, perma weather '{FinalAscentPerma.Chosen}', " +
                $"Chaos {FinalAscentChaos.Chosen}, Rapidfire {FinalAscentRapidfire.Chosen}, off: '{FinalAscentApoPicks.Serialize()}'.");
            return true;
        }
    }

    [HarmonyPatch(typeof(AirportCheckInKiosk), "BeginIslandLoadRPC")]
    internal static class FinalAscentApocalypseStartPatch
    {
        private static void Postfix()
        {
            Plugin.Log.LogInfo($"[FinalAscent] Apocalypse mode: {(FinalAscentApocalypse.Active ? "ON" : "OFF")} " +
                $"(from the room: {(RoomHas() ? "yes" : "no, own memory")}), level {FinalAscentApoLevel.Level}.");
        }

        private static bool RoomHas()
        {
            return FinalAscentApocalypse.FromRoom(out _);
        }
    }
}
