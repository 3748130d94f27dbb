using UnityEngine;

namespace TrueFinalAscent
{
    // Heatstroke's Petrifying Shadow: the Petrifying Sun turned around - the sky darkens to violet,
    // the sun holds back, and it is the shade that turns climbers to stone. It takes its share of
    // the petrify sky (FinalAscentPetrifySunSky) as it settles in and gives it back as it leaves.
    internal static class FinalAscentPetrifyingShadow
    {
        /// <summary>Seconds the shadow takes to settle in or to leave.</summary>
        private const float FadeSeconds = 8f;
        /// <summary>How far the shade check looks toward the sun.</summary>
        private const float Reach = 400f;

        internal static readonly Color SkyHigh = new Color(0.06f, 0.03f, 0.1f);
        internal static readonly Color SkyMid = new Color(0.12f, 0.06f, 0.17f);
        internal static readonly Color SkyLow = new Color(0.2f, 0.1f, 0.24f);

        /// <summary>The shadow runs (Petrifying Sun at Heatstroke).</summary>
        internal static bool Held { get; private set; }
        /// <summary>How much of the sky the shadow holds, 0 to 1.</summary>
        internal static float Share { get; private set; }
        /// <summary>The shadow has fully settled in: from now on the shade petrifies.</summary>
        internal static bool Settled => Held && Share >= 1f;

        internal static void Run(bool on, bool shadow)
        {
            Held = on && shadow;
            if (!on) Share = 0f;
        }

        /// <summary>Every update of the day cycle: the share follows the petrify sky's lift.</summary>
        internal static void Frame(bool wanted, float lift)
        {
            float goal = Held && wanted ? Mathf.Clamp01(lift) : 0f;
            Share = Mathf.MoveTowards(Share, goal, Time.deltaTime / FadeSeconds);
        }

        /// <summary>The climber stands in the shade: something solid lies between them and the sun.</summary>
        internal static bool Shaded(Character me, Transform sun)
        {
            if (me == null || sun == null) return false;
            Vector3 toward = -sun.forward;
            return Physics.Raycast(me.Head, toward, Reach, FinalAscentWeather.TerrainMap, QueryTriggerInteraction.Ignore);
        }
    }
}
