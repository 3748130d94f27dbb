using ExitGames.Client.Photon;
using Photon.Pun;
using Photon.Realtime;
using UnityEngine;

namespace TrueFinalAscent
{
    /// <summary>
    /// Permanent weather mode: every Apocalypse run plays one chosen weather from start to the
    /// end, the others silent. The pick rides the room like every weather setting: host-chosen
    /// and published.
    /// </summary>
    internal static class FinalAscentPerma
    {
        private const string Tag = "[FinalAscent]";

        // Network property key: the chosen key or empty.
        internal const string RoomKey = "APOP";

        // Whether the permanent weather plays as its fierce version.
        internal const string ExtremeKey = "APOPX";
        internal const float ShroomRestart = 10f;

        // Local choice; the room holds the published copy.
        private static string _chosen = "";

        private static bool _chosenX;
        private static string _ranKey = "";   // the key of the running mode

        private static bool _ranX;           // whether it ran as the fierce version

        internal static string Chosen
        {
            get { return _chosen; }
            set
            {
                // Null becomes empty, and a key the weather book does not know becomes off instead
                // of being stored.
                string v = value ?? "";
                if (v.Length > 0 && FinalAscentWeatherBook.Of(v) == null)
                {
                    v = "";
                }
                if (v == _chosen)
                {
                    return;
                }
                _chosen = v;
                FinalAscentSetupMemory.Save();
                Plugin.Log.LogInfo($"{Tag} Perma weather chosen: '{(v.Length > 0 ? v : "off")}'.");
            }
        }

        internal static void Restore(string key)
        {
            // Loads without saving or logging, and drops unknown keys the same way.
            _chosen = key != null && FinalAscentWeatherBook.Of(key) != null ? key : "";
        }

        internal static bool ChosenExtreme
        {
            get { return _chosenX; }
            set
            {
                if (value == _chosenX)
                {
                    return;
                }
                _chosenX = value;
                FinalAscentSetupMemory.Save();
                Plugin.Log.LogInfo($"{Tag} Extreme perma weather {(value ? "on" : "off")}.");
            }
        }

        internal static void RestoreExtreme(bool on)
        {
            _chosenX = on;
        }

        internal static bool ExtremeLevel(ApoLevel level)
        {
            // Relaxed never gets the fierce version, nor does anything ordered at or below it.
            return level > ApoLevel.Relaxed;
        }

        // Whether the permanent weather plays as its fierce version: only above Relaxed and
        // only for a weather that has one.
        internal static bool Extreme
        {
            get
            {
                string key = Key;
                // It checks Base, which ignores the ghost vote's shift, so a vote down to Relaxed
                // does not take the fierce version away.
                if (key.Length == 0 || !ExtremeLevel(FinalAscentApoLevel.Base) || !FinalAscentFierce.Has(key))
                {
                    return false;
                }
                // Follow the room once it carries a value, and only before that fall back to
                // the local chosen pick.
                var rp = PhotonNetwork.InRoom ? PhotonNetwork.CurrentRoom?.CustomProperties : null;
                // Only a bool counts. A fierce flag of any other type is read as absent.
                if (rp != null && rp.TryGetValue(ExtremeKey, out object rv) && rv is bool rb)
                {
                    return rb;
                }
                // Once the room holds a pick, a missing flag means plain, never the local choice.
                if (rp != null && rp.ContainsKey(RoomKey))
                {
                    // the room holds a pick without the fierce flag
                    return false;
                }
                return _chosenX;
            }
        }

        // The weather to label for the report card. A permanent-mode run carries the label the
        // run was played with, rather than one computed from the current level.
        internal static string ReportKey
        {
            get
            {
                string key = Key;
                if (key.Length == 0)
                {
                    return "";
                }
                // The weather actually applied answers first, then what Saw recorded for this key,
                // and only then the computed Extreme.
                bool extreme = FinalAscentWeather.Applied == key ? FinalAscentWeather.RunsExtreme(key) : _ranKey == key ? _ranX : Extreme;
                return extreme ? FinalAscentFierce.Of(key) : key;
            }
        }

        internal static void Saw(string key, bool extreme)
        {
            // Records only the current permanent key. A key not handled as the permanent weather
            // is ignored.
            if (Is(key))
            {
                _ranKey = key;
                _ranX = extreme;
            }
        }

        internal static void ForgetRan()
        {
            _ranKey = "";
            _ranX = false;
        }

        // Chosen before the run, from this client; running, whatever the room copy of the
        // publishing host says.
        internal static string Key
        {
            get
            {
                if (!FinalAscentApocalypse.Active)
                {
                    return "";
                }
                if (PhotonNetwork.InRoom && PhotonNetwork.CurrentRoom != null && PhotonNetwork.CurrentRoom.CustomProperties != null &&
                    PhotonNetwork.CurrentRoom.CustomProperties.TryGetValue(RoomKey, out object o) && o is string)
                {
                    string room = (string)o;
                    // An unknown or disallowed room key means no permanent weather. It does not
                    // fall back to the local pick.
                    if (FinalAscentWeatherBook.Of(room) == null || !Allowed(room))
                    {
                        return "";
                    }
                    return room;
                }
                // Outside a room, or before the room holds a string, the local pick is used. That
                // pick is still checked against the Ball rule.
                if (!Allowed(_chosen))
                {
                    return "";
                }
                return _chosen;
            }
        }

        private static bool Allowed(string key)
        {
            return key != "cactusrain" || !FinalAscentSize.BallRun;
        }

        internal static bool Active
        {
            get { return Key.Length > 0; }
        }

        internal static bool Is(string key)
        {
            // A key that FinalAscentWeatherApi.Owns reports never counts as the permanent weather
            // here.
            return !string.IsNullOrEmpty(key) && Key == key && !FinalAscentWeatherApi.Owns(key);
        }

        internal static bool Looped(string key)
        {
            return key == "spores" || key == "poison" || key == "antigrav" || key == "petrify" || key == "shroomrain" ||
                key == "volcano" || key == "cactusrain" || key == "foodfrenzy" || key == "floorlava";
        }

        // The clock rule of the permanent weather: 1 for night, -1 for day, 0 otherwise.
        internal static int Clock
        {
            get
            {
                WeatherEntry e = FinalAscentWeatherBook.Of(Key);
                if (e == null)
                {
                    return 0;
                }
                if (e.Clock == ClockRule.Night)
                {
                    return 1;
                }
                if (e.Clock == ClockRule.Day)
                {
                    return -1;
                }
                return 0;
            }
        }

        internal static void Publish()
        {
            if (!PhotonNetwork.InRoom || PhotonNetwork.CurrentRoom == null)
            {
                return;
            }
            // Uses the chosen level, not Base, because publishing comes from the local setup. The
            // flag is false whenever there is no pick.
            bool x = _chosen.Length > 0 && _chosenX && ExtremeLevel(FinalAscentApoLevel.Chosen);
            Room room = PhotonNetwork.CurrentRoom;
            Hashtable props = new Hashtable();
            // The empty string is published as well. Its presence tells every client to stop
            // reading its own local pick.
            props.Add(RoomKey, _chosen);
            props.Add(ExtremeKey, x);
            room.SetCustomProperties(props, null, null);
        }
    }
}
