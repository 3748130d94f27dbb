using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;
using HarmonyLib;

namespace TrueFinalAscent
{
    // The moderation lines of a listed daily run: what the local player looted, moved, how hard
    // they landed and how their statuses changed outside the game's own per-frame update. Each
    // line starts with the run time and goes into the route report (FinalAscentTrace.Note).
    // Small status changes are summed per status and written once every few seconds.
    internal static class FinalAscentModLog
    {
        private static readonly CultureInfo Inv = CultureInfo.InvariantCulture;

        /// <summary>Status sums are written at most this often.</summary>
        private const float SumEvery = 5f;

        /// <summary>Changes smaller than this in a sum are not worth a line.</summary>
        private const float Least = 0.001f;

        /// <summary>
        /// How deep the game's own status update (UpdateNormalStatuses) is running right now.
        /// Above 0, a status change is the natural drift of hunger, cold and the like.
        /// </summary>
        internal static int Natural;

        private static readonly Dictionary<CharacterAfflictions.STATUSTYPE, float> Sums = new Dictionary<CharacterAfflictions.STATUSTYPE, float>();
        private static readonly Dictionary<CharacterAfflictions.STATUSTYPE, string> Details = new Dictionary<CharacterAfflictions.STATUSTYPE, string>();
        private static double _sumSince = -1;

        /// <summary>Forgets the sums of the last route - a new ticket starts.</summary>
        internal static void Reset()
        {
            Sums.Clear();
            Details.Clear();
            _sumSince = -1;
        }

        /// <summary>Writes the status sums once every few seconds of run time.</summary>
        internal static void Frame()
        {
            if (Sums.Count == 0) return;
            double now = FinalAscentTrace.RunTime;
            if (_sumSince < 0) _sumSince = now;
            if (now - _sumSince >= SumEvery) Flush();
        }

        /// <summary>Writes what is still summed, before the route is reported.</summary>
        internal static void Close() => Flush();

        /// <summary>A status of the local player changed by an amount (negative: it went down).</summary>
        internal static void Changed(CharacterAfflictions.STATUSTYPE status, float amount, string detail)
        {
            if (!FinalAscentTrace.Noting || float.IsNaN(amount) || amount == 0f) return;
            Sums.TryGetValue(status, out float sum);
            Sums[status] = sum + amount;
            if (!string.IsNullOrEmpty(detail)) Details[status] = detail;
            if (_sumSince < 0) _sumSince = FinalAscentTrace.RunTime;
        }

        /// <summary>An item left or reached the local player: picked, dropped, stashed, given, fed.</summary>
        internal static void Moved(string kind, string name, ItemInstanceData data)
        {
            string id = data != null ? " " + data.guid.ToString("N").Substring(0, 8) : "";
            Line("item " + kind + " " + name + id);
        }

        /// <summary>A case was opened: which case, from which pool, how many slots and what came out.</summary>
        internal static void Looted(string caseName, string pool, int slots, List<string> names)
        {
            string items = names != null && names.Count > 0 ? string.Join(", ", names) : "nothing";
            Line("loot " + caseName + " " + (string.IsNullOrEmpty(pool) ? "-" : pool) + " " + slots.ToString(Inv) + ": " + items);
        }

        /// <summary>A landing: how it was measured, the injury the rules expected and the injury it did.</summary>
        internal static void Landed(string how, float measure, float expected, float actual)
        {
            Line(string.Format(Inv, "land {0} {1:0.00} expected {2:0.000} got {3:0.000}", how, measure, expected, actual));
        }

        /// <summary>An item's name as the log writes it: the plain object name.</summary>
        internal static string NameOf(UnityEngine.Object thing)
        {
            if (thing == null) return "none";
            string name = FinalAscentNames.Plain(thing.name) ?? "";
            while (name.EndsWith("(Clone)", StringComparison.Ordinal))
            {
                name = name.Substring(0, name.Length - "(Clone)".Length).TrimEnd();
            }
            return name.Replace(' ', '_');
        }

        /// <summary>A case's name as the log writes it.</summary>
        internal static string CaseName(Luggage bag) => bag != null ? NameOf(bag.gameObject) : "none";

        private static void Flush()
        {
            foreach (KeyValuePair<CharacterAfflictions.STATUSTYPE, float> one in Sums)
            {
                if (Math.Abs(one.Value) < Least) continue;
                string detail = Details.TryGetValue(one.Key, out string d) ? " (" + d + ")" : "";
                Line(string.Format(Inv, "status {0} {1:+0.000;-0.000}{2}", one.Key, one.Value, detail));
            }
            Sums.Clear();
            Details.Clear();
            _sumSince = -1;
        }

        private static void Line(string text)
        {
            if (!FinalAscentTrace.Noting) return;
            var sb = new StringBuilder();
            sb.Append(FinalAscentTrace.RunTime.ToString("0.0", Inv)).Append(' ').Append(text);
            FinalAscentTrace.Note(sb.ToString());
        }

        // Counts the game's own status update, so Natural says when a change is its drift.
        [HarmonyPatch(typeof(CharacterAfflictions), "UpdateNormalStatuses")]
        internal static class NaturalDrift
        {
            private static void Prefix() => Natural++;

            private static void Finalizer()
            {
                if (Natural > 0) Natural--;
            }
        }
    }
}
