using UnityEngine;

namespace TrueFinalAscent
{
    // Sand in the eyes: standing in the sandstorm's wind blinds a climber bit by bit (the veil,
    // 0 to 1, which the sand fog thickens with). Out of the wind the eyes clear again - except on
    // Impossible, where the veil stays until the storm is over.
    internal static class FinalAscentSandBlind
    {
        private const string Key = "sand";
        /// <summary>Seconds the veil takes to clear.</summary>
        private const float ClearSeconds = 6f;

        /// <summary>How blind the local climber is, 0 to 1.</summary>
        internal static float Veil { get; private set; }

        /// <summary>Seconds in the full wind until fully blind at the room's level; 0 never blinds.</summary>
        internal static float BlindsNow()
        {
            float normal;
            switch (FinalAscentWeatherApi.Level(Key))
            {
                case ApoLevel.Extreme: normal = 60f; break;
                case ApoLevel.Impossible: normal = 30f; break;
                default: normal = 0f; break;
            }
            if (FinalAscentWeatherApi.Nightmare(Key)) normal = 20f;
            return Mathf.Max(0f, FinalAscentWeatherApi.F(Key, "blind", normal));
        }

        /// <summary>Every frame of the sandstorm: the wind blows sand into the climber's eyes as
        /// far as they stand in it.</summary>
        internal static void Feed(Character me, Vector3 wind, float strength)
        {
            float blinds = BlindsNow();
            float dt = Time.deltaTime;
            bool spared = me == null || me.data == null || me.data.dead || FinalAscentWeatherApi.Spares(me, Key);
            float exposed = spared ? 0f : Mathf.Clamp01(FinalAscentSandCover.Exposed) * Mathf.Clamp01(strength);
            if (blinds > 0f && exposed > 0f && wind.sqrMagnitude > 0f)
            {
                Veil = Mathf.Min(1f, Veil + exposed * dt / blinds);
                return;
            }
            // On Impossible the veil holds while the storm still blows.
            if (FinalAscentWeatherApi.Impossible(Key) && strength > 0f && !spared) return;
            Veil = Mathf.Max(0f, Veil - dt / ClearSeconds);
        }
    }
}
