using HarmonyLib;
using UnityEngine;

namespace TrueFinalAscent
{
    /// <summary>
    /// While open, injury taken by a local skeleton is scaled to 2/8 of the
    /// amount, or 3/8 when marked at nightmare
    /// (<see cref="FinalAscentBoneHarmCap"/>).
    /// </summary>
    internal static class FinalAscentBoneHarm
    {
        const float Vanilla = 8f;
        const float Factor = 2f;
        const float NightmareFactor = 3f;
        static bool _nightmare;
        /// <summary>
        /// Starts below any Time.time, so the window is shut until the first Mark.
        /// </summary>
        static float _until = -1f;

        internal static void Mark(float seconds)
        {
            // The nightmare flag defaults to the current level's.
            Mark(seconds, FinalAscentApoLevel.Nightmare);
        }

        internal static void Mark(float seconds, bool nightmare)
        {
            // while still open, a nightmare mark holds
            _nightmare = Open ? _nightmare || nightmare : nightmare;
            // A mark only ever extends the window; a shorter one never cuts an open window short.
            _until = Mathf.Max(_until, Time.time + seconds);
        }
        internal static bool Open => Time.time < _until;
        /// <summary>
        /// 2/8 = 0.25 or 3/8 = 0.375; an injury of 0.4 becomes 0.1 or 0.15.
        /// </summary>
        internal static float Share => (_nightmare ? NightmareFactor : Factor) / Vanilla;
        internal const float Hit = 1f;
    }

    /// <summary>
    /// Scales injury dealt to the local skeleton while the bone harm is open;
    /// the prefix is a no-op otherwise.
    /// </summary>
    [HarmonyPatch(typeof(CharacterAfflictions), nameof(CharacterAfflictions.AddStatus))]
    internal static class FinalAscentBoneHarmCap
    {
        static void Prefix(CharacterAfflictions __instance,
            CharacterAfflictions.STATUSTYPE statusType, ref float amount,
            bool ignoreSkeleton)
        {
            // Only Injury, and not when the caller bypasses skeletons; the prefix shrinks amount
            // before the engine applies it.
            if (statusType != CharacterAfflictions.STATUSTYPE.Injury || ignoreSkeleton
                || !FinalAscentBoneHarm.Open)
                return;
            var character = __instance != null ? __instance.character : null;
            // Only the local character is scaled, so each peer scales the injury to its own
            // player.
            if (character == null || !character.IsLocal
                || character.data == null || !character.data.isSkeleton)
                return;
            amount *= FinalAscentBoneHarm.Share;
        }
    }
}
