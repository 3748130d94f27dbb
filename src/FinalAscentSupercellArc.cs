using System.Collections.Generic;
using ExitGames.Client.Photon;
using Photon.Pun;
using Photon.Realtime;
using UnityEngine;

namespace TrueFinalAscent
{
    internal sealed partial class FinalAscentSupercell
    {
        // ============================================================ the ball conducting

        private static readonly List<int> Taken = new List<int>(); // chain seeds already fired here

        /// <summary>Remembers a chain seed so it fires once here; keeps the last 32.</summary>
        private static void Take(int seed)
        {
            // Only the last 32 seeds are kept, so a seed older than that could fire here again.
            Taken.Add(seed);
            if (Taken.Count > 32) Taken.RemoveAt(0);
        }
    }
}
