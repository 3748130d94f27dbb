using System;
using Photon.Pun;
using UnityEngine;

namespace TrueFinalAscent
{
    /// <summary>
    /// The tomb gates of copied Mesa blocks, kept alike for everyone through room properties: a key
    /// "FAtomb&lt;name&gt;" holds whether the gate of that name is open. Applying reads every such key and
    /// switches the gate named "&lt;name&gt;" (a scene object) off when open, on when closed.
    /// </summary>
    internal static class FinalAscentTombGate
    {
        private const string Tag = "[FinalAscent]";
        private const string Prefix = "FAtomb";

        /// <summary>Applies the room's tomb keys to the gates in the scene.</summary>
        internal static void ApplyFromRoom()
        {
            var room = PhotonNetwork.CurrentRoom;
            if (room == null || room.CustomProperties == null) return;
            int applied = 0;
            foreach (object k in room.CustomProperties.Keys)
            {
                if (!(k is string key) || !key.StartsWith(Prefix, StringComparison.Ordinal) || key.Length == Prefix.Length) continue;
                if (!(room.CustomProperties[k] is bool open)) continue;
                string name = key.Substring(Prefix.Length);
                if (!FinalAscentTombEntrance.Noted.TryGetValue(key, out GameObject gate) || gate == null)
                {
                    gate = GameObject.Find(name);
                    if (gate == null) continue;
                    FinalAscentTombEntrance.Noted[key] = gate;
                }
                if (gate.activeSelf == open) gate.SetActive(!open);
                applied++;
            }
            if (applied > 0) Plugin.Detail(Tag + " Tomb gates applied from the room: " + applied + ".");
        }
    }
}
