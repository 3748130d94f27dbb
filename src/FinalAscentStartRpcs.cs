using System;
using System.Collections.Generic;

namespace TrueFinalAscent
{
    /// <summary>
    /// Start-camp calls that arrive before the start camp stands: they wait here and are delivered once
    /// the build settles.
    /// </summary>
    internal static class FinalAscentStartRpcs
    {
        private const string Tag = "[FinalAscent]";

        private static readonly List<Action> Pending = new List<Action>();

        /// <summary>Delivers every waiting call, in the order they came; a call that throws is logged and the rest still run.</summary>
        internal static void Settle()
        {
            if (Pending.Count == 0) return;
            var now = new List<Action>(Pending);
            Pending.Clear();
            foreach (Action call in now)
            {
                try { call(); }
                catch (Exception e) { Plugin.Log.LogError(Tag + " Start call failed when delivered late: " + e); }
            }
            Plugin.Log.LogInfo(Tag + " Start calls delivered late: " + now.Count + ".");
        }

        /// <summary>Forgets every waiting call.</summary>
        internal static void Reset()
        {
            Pending.Clear();
        }
    }
}
