/*
 * Tracks Rapidfire mode as a local choice that is saved with the setup and published to the room
 * as a bool. Active returns false while the Apocalypse is off, Manual mode is on or a permanent
 * weather is active. Otherwise it follows the room's flag, and the local choice only when the room
 * holds no Apocalypse setting.
 */
using ExitGames.Client.Photon;
using Photon.Pun;
using Photon.Realtime;

namespace TrueFinalAscent
{
    /// <summary>
    /// Rapidfire mode: chosen before the run and published to the room. It never plays in
    /// Manual mode or with a permanent weather.
    /// </summary>
    internal static class FinalAscentRapidfire
    {
        internal const string RoomKey = "APORF";

        internal const float CalmFactor = 0.5f;

        private static bool _chosen;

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
                Plugin.Log.LogInfo($"[FinalAscent] Rapidfire {(value ? "on" : "off")}.");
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
                // These gates are checked before any room value, so a published true cannot enable
                // Rapidfire in Manual mode or with a permanent weather.
                if (!FinalAscentApocalypse.Active || FinalAscentApoLevel.Manual || FinalAscentPerma.Active)
                {
                    return false;
                }
                if (PhotonNetwork.InRoom && PhotonNetwork.CurrentRoom != null && PhotonNetwork.CurrentRoom.CustomProperties != null)
                {
                    if (PhotonNetwork.CurrentRoom.CustomProperties.TryGetValue(RoomKey, out object v) && v is bool)
                    {
                        return (bool)v;
                    }
                    // The room carries an Apocalypse setting but no rapidfire flag.
                    if (FinalAscentApocalypse.FromRoom(out bool _))
                    {
                        return false;
                    }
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
            // Publishes the raw local choice; the Manual and permanent-weather gates are applied
            // later, when Active is read.
            props.Add(RoomKey, _chosen);
            room.SetCustomProperties(props, null, null);
        }
    }
}
