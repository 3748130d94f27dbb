using System.Collections.Generic;
using System.Reflection;
using System.Reflection.Emit;
using HarmonyLib;
using UnityEngine;

namespace TrueFinalAscent
{
    /// <summary>
    /// The timeline stores heights as unsigned readings. On a chain day
    /// positions may lie below the spawn, so every height read is routed
    /// through <see cref="Height"/>, which wraps the reading into a window
    /// reaching below zero, and the end screen lifts all readings
    /// uniformly when a run went below the spawn. Vanilla untouched.
    /// </summary>
    internal static class FinalAscentSignedTimeline
    {
        private static readonly MethodInfo HeightGetter =
            AccessTools.PropertyGetter(typeof(EndScreen.TimelineInfo), "height");
        private static readonly MethodInfo SignedGetter =
            AccessTools.Method(typeof(FinalAscentSignedTimeline), nameof(Height));

        private const string Tag = "[FinalAscent]";

        /// <summary>Lowest height reading seen in the current end screen,
        /// 0 when nothing went below the spawn.</summary>
        private static float _low;

        /// <summary>Game units between the lowest and the highest reading
        /// (at least 10; 0 when nothing went below the spawn) - the curve
        /// sizes its axis from it.</summary>
        internal static float Span { get; private set; }

        /// <summary>Room in units kept below the chain's lowest point
        /// before readings wrap.</summary>
        private const int FloorRoom = 600;
        private static int _floor;

        /// <summary>The reader's height input. Non-chain mountains pass
        /// straight through; chain days wrap the raw reading into the
        /// 65536-wide window starting at <see cref="Floor"/>, so readings
        /// below the spawn come out negative.</summary>
        internal static float Height(ref EndScreen.TimelineInfo info)
        {
            int raw = info.heightRecord;
            if (!FinalAscentBuilder.ChainBuild) return raw;
            int floor = Floor();
            // Example: floor -800 and raw 65036 give (65836 % 65536) = 300, then -800 + 300 =
            // -500. The double modulo keeps the offset in 0..65535 even when raw - floor is
            // negative.
            return floor + (((raw - floor) % 65536) + 65536) % 65536;
        }

        /// <summary>Lowest reading the reader may see: the chain's lowest
        /// point relative to the spawn level minus <see cref="FloorRoom"/>,
        /// at most 0. Computed once per frame.</summary>
        private static int Floor()
        {
            // Starts at -1, so the first call always computes. Later calls in the same frame reuse
            // the cached floor.
            int frame = Time.frameCount;
            if (frame == _floorFrame) return _floor;
            _floorFrame = frame;
            var chain = FinalAscentChain.Instances;
            float low = FinalAscentChain.PeakOffset.y;
            for (int i = 0; i < chain.Count; i++)
                low = Mathf.Min(low, Mathf.Min(chain[i].Offset.y,
                    Mathf.Min(chain[i].Exit.y, chain[i].Top.y)));
            // Example: lowest point 200, spawn level 500 gives FloorToInt(-300) - 600 = -900. A
            // chain lying wholly above the spawn still gets a floor of at most 0.
            return _floor = Mathf.Min(0, Mathf.FloorToInt(low - FinalAscentSpawnZero.Zero) - FloorRoom);
        }

        private static int _floorFrame = -1;

        /// <summary>Route every timeline height read through
        /// <see cref="Height"/>.</summary>
        internal static IEnumerable<CodeInstruction> Signed(
            IEnumerable<CodeInstruction> instructions, string where)
        {
            var list = new List<CodeInstruction>(instructions);
            int n = 0;
            foreach (var code in list)
                if ((code.opcode == OpCodes.Call || code.opcode == OpCodes.Callvirt)
                    && code.operand is MethodInfo m && m == HeightGetter)
                {
                    // The struct getter consumes the entry's address, and Height's ref parameter
                    // takes that same address, so the stack is unchanged.
                    code.opcode = OpCodes.Call;
                    code.operand = SignedGetter;
                    n++;
                }
            // Unlike Swap, several reads per method are expected, so only a total of zero warns.
            if (n == 0)
                Plugin.Log.LogWarning(Tag + " " + where
                    + ": no timeline height read found - heights below zero "
                    + "may show wrongly.");
            return list;
        }

        /// <summary>Measure the lowest and highest reading over every
        /// character's timeline. When nothing went below zero the lift
        /// stays 0 (<see cref="Lifted"/>) and the screen is the vanilla
        /// one.</summary>
        internal static void Measure(List<Character> all)
        {
            _low = 0f;
            Span = 0f;
            if (!FinalAscentBuilder.ChainBuild || all == null) return;
            // Readings above the draw cap are skipped, like biome 17 entries.
            float low = 0f;
            float high = FinalAscentHeights.ShownSummit;
            foreach (var ch in all)
            {
                if (ch == null || ch.refs == null || ch.refs.stats == null) continue;
                var timeline = ch.refs.stats.timelineInfo;
                if (timeline == null) continue;
                for (int i = 0; i < timeline.Count; i++)
                {
                    var entry = timeline[i];
                    if ((int)entry.biome == 17) continue;
                    float h = Height(ref entry);
                    if (h > FinalAscentHeights.DrawCap) continue;
                    low = Mathf.Min(low, h);
                    high = Mathf.Max(high, h);
                }
            }
            // Nothing below the spawn leaves Span at 0, so Lifted returns entries unchanged and
            // GraphScale falls back to ShownSummit.
            if (low >= 0f) return;
            _low = low;
            // floored at 10 units
            Span = Mathf.Max(high - low, 10f);
            Plugin.Log.LogInfo(Tag + " End screen: climb went "
                + (-low * CharacterStats.unitsToMeters).ToString("F0")
                + " m below the spawn - curve spans "
                + (low * CharacterStats.unitsToMeters).ToString("F0") + ".."
                + (high * CharacterStats.unitsToMeters).ToString("F0") + " m.");
        }

        /// <summary>Lift one reading for the reader: an exact no-op when
        /// no reading ever went below the spawn. A won reading keeps at
        /// least 1 when <paramref name="keepWon"/> is set.</summary>
        internal static EndScreen.TimelineInfo Lifted(
            EndScreen.TimelineInfo info, bool keepWon)
        {
            if (Span <= 0f) return info;
            // Example: with _low -300, a reading of -300 becomes 0 and a reading of 1100 becomes
            // 1400; the result is clamped into the ushort range.
            float h = Height(ref info) - _low;
            if (keepWon && info.won) h = Mathf.Max(h, 1f);
            return new EndScreen.TimelineInfo(info.biome,
                (ushort)Mathf.Clamp(Mathf.FloorToInt(h), 0, 65535),
                info.timestamp, info.Note);
        }
    }

    // ============================================================= run edges
    [HarmonyPatch(typeof(EndScreen), "TimelineRoutine")]
    internal static class FinalAscentSignedTimelineStart
    {
        /// <summary>
        /// A prefix on an iterator method runs when the coroutine is created, before its first
        /// MoveNext, so _low and Span are set before any reading is drawn.
        /// </summary>
        private static void Prefix(List<Character> allCharacters)
            => FinalAscentSignedTimeline.Measure(allCharacters);
    }

    [HarmonyPatch(typeof(EndScreen), "CheckPeak")]
    internal static class FinalAscentSignedTimelinePeak
    {
        private static void Prefix(ref EndScreen.TimelineInfo timelineInfo)
            => timelineInfo = FinalAscentSignedTimeline.Lifted(timelineInfo, true);
    }

    // ============================================================ breakdown
    /// <summary>
    /// <c>CharacterStats.Simplify</c>/<c>FixLastEntry</c> read timeline
    /// heights too; they get the same signed reader.
    /// </summary>
    [HarmonyPatch]
    internal static class FinalAscentSignedTimelineStats
    {
        /// <summary>
        /// FixLastEntry is also transpiled by FixLastEntryPatch; the two rewrite different
        /// instructions.
        /// </summary>
        private static IEnumerable<MethodBase> TargetMethods()
        {
            yield return AccessTools.Method(typeof(CharacterStats), "Simplify");
            yield return AccessTools.Method(typeof(CharacterStats), "FixLastEntry");
        }

        private static IEnumerable<CodeInstruction> Transpiler(
            IEnumerable<CodeInstruction> instructions, MethodBase original)
            => FinalAscentSignedTimeline.Signed(instructions,
                "CharacterStats." + original.Name);
    }
}
