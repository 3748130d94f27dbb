using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;

namespace TrueFinalAscent
{
    // How every jungle vine of the scene was spanned: its two ends, its hang and its middle, in
    // the vine's own frame. The host's map delivery writes these down so a guest can span the
    // same vines; vines the mod spans itself from such records (Replaying) are not recorded again.
    internal static class FinalAscentVineLog
    {
        /// <summary>One vine's span, in the vine's own frame.</summary>
        internal struct Build
        {
            internal Vector3 From;
            internal Vector3 To;
            internal float Hang;
            internal Vector3 Mid;
        }

        private static readonly Dictionary<JungleVine, Build> Builds = new Dictionary<JungleVine, Build>();

        /// <summary>Set while the mod spans vines from records, so those spans are not recorded.</summary>
        internal static bool Replaying;

        /// <summary>How many vines are recorded (destroyed ones are dropped first).</summary>
        internal static int Count
        {
            get
            {
                Prune();
                return Builds.Count;
            }
        }

        internal static bool TryGet(JungleVine vine, out Build build)
        {
            if (vine == null) { build = default; return false; }
            return Builds.TryGetValue(vine, out build);
        }

        internal static void Note(JungleVine vine, Vector3 from, Vector3 to, float hang, Vector3 mid)
        {
            if (vine == null || Replaying) return;
            Transform frame = vine.transform;
            Builds[vine] = new Build
            {
                From = frame.InverseTransformPoint(from),
                To = frame.InverseTransformPoint(to),
                Hang = hang,
                Mid = frame.InverseTransformPoint(mid),
            };
        }

        private static void Prune()
        {
            List<JungleVine> gone = null;
            foreach (JungleVine vine in Builds.Keys)
                if (vine == null) (gone ??= new List<JungleVine>()).Add(vine);
            if (gone != null) foreach (JungleVine vine in gone) Builds.Remove(vine);
        }
    }

    // Records every vine the game spans.
    [HarmonyPatch(typeof(JungleVine), nameof(JungleVine.ForceBuildVine))]
    internal static class FinalAscentVineLogPatch
    {
        private static void Postfix(JungleVine __instance, Vector3 from, Vector3 to, float hang, Vector3 mid)
        {
            FinalAscentVineLog.Note(__instance, from, to, hang, mid);
        }
    }
}
