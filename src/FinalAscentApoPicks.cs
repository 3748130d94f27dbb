using System;
using System.Collections.Generic;
using System.Text;
using ExitGames.Client.Photon;
using Photon.Pun;
using Photon.Realtime;

namespace TrueFinalAscent
{
    /// <summary>
    /// Which weather kinds take part in this run, chalked (or left out) on the Apocalypse wall
    /// panel before the run. The room carries only what is left OUT — an empty pick means every
    /// kind.
    /// </summary>
    internal static class FinalAscentApoPicks
    {
        private const string Tag = "[FinalAscent]";

        // The keys that are out (comma separated); absent = all are in.
        internal const string RoomKey = "APOX";

        // A weather kind takes part when its key is not among the left-out keys, read from the
        // room when it carries a value and from the local set otherwise.
        internal static bool Enabled(string key)
        {
            // A Ball Size run never plays the cactus rain as a weather.
            if (key == "cactusrain" && FinalAscentSize.BallRun)
            {
                return false;
            }
            // A room string, even an empty one, overrides the local set. An empty string means
            // every kind takes part.
            if (FromRoom(out string csv))
            {
                return !Contains(csv, key);
            }
            return !_off.Contains(key);
        }

        // The local choice only, ignoring the room.
        internal static bool Wanted(string key)
        {
            return !_off.Contains(key);
        }

        // Toggling off one of many is the whole point; toggling off the only one left would
        // leave a run without weather, so the last remaining pick refuses (the caller re-lights
        // it) unless a size mode is chosen.
        internal static bool Set(string key, bool on)
        {
            if (on)
            {
                if (_off.Remove(key))
                {
                    FinalAscentSetupMemory.Save();
                }
                return true;
            }
            // Counts the other kinds still on, leaving out the key being turned off. If that key
            // is the last one on, others stays 0.
            int others = 0;
            foreach (WeatherEntry w in FinalAscentWeatherBook.All)
            {
                if (w.Key != key && !_off.Contains(w.Key))
                {
                    others++;
                }
            }
            // With a size mode chosen, every weather may be left out.
            if (others == 0 && FinalAscentSize.SpecialChosen == FinalAscentSize.Mode.None)
            {
                Plugin.Log.LogInfo($"{Tag} '{key}' stays on - at least one weather must take part.");
                return false;
            }
            // Leaving out a key that is already out returns true without saving.
            if (_off.Add(key))
            {
                FinalAscentSetupMemory.Save();
            }
            return true;
        }

        internal static void AllOn()
        {
            if (_off.Count > 0)
            {
                _off.Clear();
                FinalAscentSetupMemory.Save();
            }
        }

        // When every weather is left out, all are turned on again.
        internal static void EnsureOne()
        {
            // Returns as soon as one kind is on. Only when all are out is the set cleared and
            // saved.
            foreach (WeatherEntry w in FinalAscentWeatherBook.All)
            {
                if (!_off.Contains(w.Key))
                {
                    return;
                }
            }
            _off.Clear();
            FinalAscentSetupMemory.Save();
            Plugin.Log.LogInfo($"{Tag} No weather was on - without a permanent mode all are on again.");
        }

        internal static string Serialize()
        {
            StringBuilder sb = new StringBuilder();
            // The order follows HashSet enumeration, so it is not stable between runs. Readers
            // compare whole tokens, so order does not matter.
            foreach (string key in _off)
            {
                if (sb.Length > 0)
                {
                    sb.Append(',');
                }
                sb.Append(key);
            }
            return sb.ToString();
        }

        internal static void Restore(string packed)
        {
            _off.Clear();
            if (string.IsNullOrEmpty(packed))
            {
                return;
            }
            foreach (string part in packed.Split(','))
            {
                // Blank tokens are dropped, so "a,,b" and a trailing comma both give {a, b}.
                string key = part.Trim();
                if (key.Length > 0)
                {
                    _off.Add(key);
                }
            }
        }

        // Matching whole comma-separated tokens, not substrings — "foodfrenzy" must not answer
        // for a future key that merely contains it.
        private static bool Contains(string packed, string key)
        {
            if (string.IsNullOrEmpty(packed))
            {
                return false;
            }
            foreach (string part in packed.Split(','))
            {
                if (part.Trim() == key)
                {
                    return true;
                }
            }
            return false;
        }

        internal static bool FromRoom(out string packed)
        {
            // On a false return, packed is "" and must not be read as "all in".
            packed = "";
            if (!PhotonNetwork.InRoom || PhotonNetwork.CurrentRoom == null || PhotonNetwork.CurrentRoom.CustomProperties == null)
            {
                return false;
            }
            if (!PhotonNetwork.CurrentRoom.CustomProperties.TryGetValue(RoomKey, out object v) || !(v is string))
            {
                return false;
            }
            packed = (string)v;
            return true;
        }

        internal static void Publish()
        {
            if (!PhotonNetwork.InRoom || PhotonNetwork.CurrentRoom == null)
            {
                return;
            }
            string packed = Serialize();
            // A Ball Size run leaves the cactus rain weather out for everyone in the room.
            if (FinalAscentSize.SpecialChosen == FinalAscentSize.Mode.Ball && !_off.Contains("cactusrain"))
            {
                packed = packed.Length > 0 ? packed + ",cactusrain" : "cactusrain";
            }
            Room room = PhotonNetwork.CurrentRoom;
            Hashtable props = new Hashtable();
            props.Add(RoomKey, packed);
            room.SetCustomProperties(props, null, null);
        }

        private static readonly HashSet<string> _off = new HashSet<string>();
    }
}
