/*
 * Creates one persistent driver object on demand and rewires it on each Watch call while the chain
 * holds a dome start or a lone gloom place; Reset clears the driver but keeps it alive.
 */
using System.Collections.Generic;
using UnityEngine;

namespace TrueFinalAscent
{
    // Keeps a driver alive across scenes for runs that start in a dome or hold a lone gloom.
    internal static class FinalAscentDomeAmbience
    {
        private const string Tag = "[FinalAscent]";
        private static FinalAscentDomeAmbienceDriver _driver;

        internal static void Reset()
        {
            if (_driver != null) _driver.Clear();
        }

        internal static void Watch()
        {
            // Nothing is created or wired unless a chain build is running and at least one place
            // qualifies.
            if (!FinalAscentBuilder.ChainBuild || !Needed()) return;
            if (_driver == null)
            {
                GameObject host = new GameObject("FA_DomeAmbience");
                // The host survives scene loads, and it is created only while _driver is null, so
                // one driver serves the whole session.
                Object.DontDestroyOnLoad(host);
                _driver = host.AddComponent<FinalAscentDomeAmbienceDriver>();
            }
            _driver.Wire();
        }

        private static bool Needed()
        {
            List<ChainInstance> places = FinalAscentChain.Instances;
            for (int i = 0; i < places.Count; i++) if (IsDomeStart(places[i]) || IsLoneGloom(places[i])) return true;
            return false;
        }

        internal static bool IsDomeStart(ChainInstance place)
        {
            // The first place, solo, not from another mod (ModId is null), not a descent, and of
            // kind Kiln or Citadel. A lone gloom drops the index and descent conditions.
            return place != null && place.Index == 0 && place.Solo && place.ModId == null && !place.Down && (place.Kind == ChainKind.Kiln || place.Kind == ChainKind.Citadel);
        }

        internal static bool IsLoneGloom(ChainInstance place)
        {
            return place != null && place.Solo && place.ModId == null && place.Kind == ChainKind.Gloom;
        }

        internal static void Log(string line)
        {
            Plugin.Log.LogInfo(Tag + " " + line);
        }
    }
}
