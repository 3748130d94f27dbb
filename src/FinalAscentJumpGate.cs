/*
 * Intercepts MapHandler.JumpToSegmentLogic while the final ascent is active. During a build, the
 * call's arguments are stored and the original is skipped; ReplayIfStashed later invokes it by
 * reflection with those arguments. Outside a build, a jump with the same segment and room stage as
 * the last applied one is skipped, and only the first such repeat is logged. Stash queues a jump
 * with an empty player set, no broadcast and a fog update, while Reset clears the repeat memory
 * and any stashed jump.
 */
using HarmonyLib;
using UnityEngine;

namespace TrueFinalAscent
{
    [HarmonyPatch(typeof(MapHandler), "JumpToSegmentLogic")]
    internal static class FinalAscentJumpGate
    {
        private const string Tag = "[FinalAscent]";
        private static bool _stashed;
        private static Segment _segment;
        private static System.Collections.Generic.HashSet<int> _players;
        private static bool _sendToEveryone;
        private static bool _updateFog;
        private static string _lastApplied;
        private static int _sameRepeats;

        private static bool Prefix(Segment newSegment, System.Collections.Generic.HashSet<int> playersToTeleport, bool sendToEveryone, bool updateFog)
        {
            if (!FinalAscent.Active)
            {
                return true;
            }
            if (!FinalAscentBuilder.Building)
            {
                // The key joins segment and room stage, so the same segment runs again once the
                // stage has changed.
                var beacon = newSegment + "/" + FinalAscentRoom.Stage;
                if (beacon == _lastApplied)
                {
                    // This is a post-increment, so only the first repeat sees 0 and logs; a
                    // differing jump resets the count.
                    if (_sameRepeats++ == 0)
                        Plugin.Log.LogInfo(Tag + $" Segment jump to {newSegment} repeats without " +
                            "change - the world is already like that. Further repeats stay silent.");
                    return false;
                }
                _lastApplied = beacon;
                _sameRepeats = 0;
                return true;
            }
            _stashed = true;
            _segment = newSegment;
            _players = playersToTeleport;
            _sendToEveryone = sendToEveryone;
            _updateFog = updateFog;
            Plugin.Log.LogInfo(Tag + $" Segment jump to {newSegment} arrives mid-build - it is " +
                "set aside and replayed after the build. Mid-build it would otherwise switch off half the terrain and the spawners would shoot into the void.");
            return false;
        }

        internal static void Reset()
        {
            _lastApplied = null;
            _sameRepeats = 0;
            _stashed = false;
        }

        internal static void Stash(Segment segment)
        {
            _stashed = true;
            _segment = segment;
            _players = new System.Collections.Generic.HashSet<int>();
            _sendToEveryone = false;
            _updateFog = true;
            Plugin.Log.LogInfo(Tag + $" Continue: jump to the saved segment {segment} queued.");
        }

        internal static void ReplayIfStashed()
        {
            if (!_stashed)
            {
                return;
            }
            _stashed = false;
            // Clearing the repeat memory keeps Prefix, which also runs for this invoked call, from
            // skipping the replay as a repeat once no build is running.
            _lastApplied = null;
            _sameRepeats = 0;
            Plugin.Log.LogInfo(Tag + $" Stashed segment jump to {_segment} is being replayed.");
            try
            {
                // The null target fits a static method. If the lookup returns null, nothing is
                // called and no error is logged.
                AccessTools.Method(typeof(MapHandler), "JumpToSegmentLogic")
                    ?.Invoke(null, new object[] { _segment, _players, _sendToEveryone, _updateFog });
            }
            catch (System.Exception e)
            {
                Plugin.Log.LogError(Tag + " Replayed segment jump throws: " + e);
            }
        }
    }
}
