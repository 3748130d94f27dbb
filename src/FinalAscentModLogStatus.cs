namespace TrueFinalAscent
{
    // The losses of the local player's statuses, taken around SubtractStatus: the value before,
    // then the difference after. The game's own drift is left out.
    internal static class FinalAscentModLogStatus
    {
        /// <summary>The status before the call, or NaN when the call is not one to log.</summary>
        internal static float Before(CharacterAfflictions afflictions, CharacterAfflictions.STATUSTYPE status)
        {
            if (!FinalAscentTrace.Noting || FinalAscentModLog.Natural > 0 || afflictions == null) return float.NaN;
            Character who = afflictions.character;
            if (who == null || !who.IsLocal) return float.NaN;
            return afflictions.GetCurrentStatus(status);
        }

        /// <summary>Logs how much the status went down.</summary>
        internal static void After(CharacterAfflictions afflictions, CharacterAfflictions.STATUSTYPE status, float before)
        {
            if (float.IsNaN(before) || afflictions == null) return;
            float now = afflictions.GetCurrentStatus(status);
            FinalAscentModLog.Changed(status, now - before, null);
        }
    }
}
