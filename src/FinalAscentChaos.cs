/*
 * Tracks Chaos mode as a local choice that is saved with the setup and published to the room as a
 * bool. Active decides what the run plays in a fixed order: Rolling forces it on, an inactive
 * Apocalypse forces it off, a Nightmare base level forces it on, and only then does the room's
 * bool win over the local choice.
 */
using ExitGames.Client.Photon;
using Photon.Pun;
using Photon.Realtime;

namespace TrueFinalAscent
{
    /// <summary>
    /// Chaos mode: chosen before the run and published to the room. A Nightmare run always
    /// plays it.
    /// </summary>
    internal static class FinalAscentChaos
    {
        internal const string RoomKey = "APOCH";

        private static bool _chosen;

        /// <summary>
        /// Set outside this class; while it is true, Active reports on even with the Apocalypse
        /// off.
        /// </summary>
        internal static bool Rolling;

        internal static bool Chosen
        {
            get { return _chosen; }
            set
            {
                if (value == _chosen)
                {
                    return;
                }
                _chosen = value;
                FinalAscentSetupMemory.Save();
                Plugin.Log.LogInfo($"[FinalAscent] Chaos {(value ? "on" : "off")}.");
            }
        }

        internal static void Restore(bool on)
        {
            _chosen = on;
        }

        internal static bool Active
        {
            get
            {
                if (Rolling)
                {
                    return true;
                }
                if (!FinalAscentApocalypse.Active)
                {
                    return false;
                }
                // Checked before the room flag, so a published false cannot turn Chaos off in a
                // Nightmare run.
                if (FinalAscentApoLevel.NightmareRun)
                {
                    return true;
                }
                if (PhotonNetwork.InRoom && PhotonNetwork.CurrentRoom != null && PhotonNetwork.CurrentRoom.CustomProperties != null &&
                    PhotonNetwork.CurrentRoom.CustomProperties.TryGetValue(RoomKey, out object v) && v is bool)
                {
                    return (bool)v;
                }
                return _chosen;
            }
        }

        internal static void Publish()
        {
            if (!PhotonNetwork.InRoom || PhotonNetwork.CurrentRoom == null)
            {
                return;
            }
            Room room = PhotonNetwork.CurrentRoom;
            Hashtable props = new Hashtable();
            // Publishes only the local choice; the Chaos forced by Nightmare is never written to
            // the room.
            props.Add(RoomKey, _chosen);
            room.SetCustomProperties(props, null, null);
        }
    }
}
