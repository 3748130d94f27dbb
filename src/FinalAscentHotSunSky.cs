using HarmonyLib;
using UnityEngine;

namespace TrueFinalAscent;

// The sun turns on the burning sun while it burns: its color and intensity fade up,
// by day only. All of it flows back out on its own when the weather ends.
//
// DayNightManager's own cycle stands in for the sun's direction: this sun has no
// orbit of its own, so its brightness is asked for rather than earned.

[HarmonyPatch(typeof(DayNightManager), "UpdateCycle")]
internal static class FinalAscentHotSunSky
{
	// how far the cycle's own sun is lifted - reached on this fade, not set outright
	private const float Blazing = 6f;
	private const float FadeSeconds = 6f;
	internal static bool Wanted;
	internal static float Lift;

	// How far toward the red the lift reaches - 0 normally, 1 under Heatstroke.
	internal static float Red;
	private static bool _redHeld;

	// How long the deepening to red takes.
	// The glare keeps more of its own warmth first, so the sun still reads as the sun until late.
	private const float RedFade = 2f;

	private static readonly Color Glare = new Color(1f, 0.50f, 0.18f);
	private const float GlareShare = 0.88f;

	// The cycle's own sky and light, blazing - so the sky follows the
	// sun instead of staying at the cycle's level under it.
	private static readonly Color SkyHigh = new Color(0.74f, 0.40f, 0.20f);
	private static readonly Color SkyMid = new Color(0.96f, 0.54f, 0.24f);
	private static readonly Color SkyLow = new Color(1.00f, 0.68f, 0.34f);

	// The red, lifted toward the sky and glare - red, not white: a cold tint of it would
	// put green back in and read as the rust fog, which is Petrifying Sun's job, not this one's.
	private static readonly Color GlareRed = new Color(1.00f, 0.10f, 0.04f);
	private static readonly Color SkyHighRed = new Color(0.42f, 0.02f, 0.01f);
	private static readonly Color SkyMidRed = new Color(0.78f, 0.05f, 0.02f);
	private static readonly Color SkyLowRed = new Color(1.00f, 0.13f, 0.05f);

	private const float SkyShare = 0.85f;
	private static readonly int TopKey = Shader.PropertyToID("SkyTopColor");
	private static readonly int MidKey = Shader.PropertyToID("SkyMidColor");
	private static readonly int LowKey = Shader.PropertyToID("SkyBottomColor");

	private static void Prefix(DayNightManager __instance)
	{
		// Lift only rises by day; at night it fades back even while the weather is wanted.
		bool on = Wanted && __instance.isDay >= 0.5f;
		// A full fade up or down takes 6 seconds.
		Lift = Mathf.MoveTowards(Lift, on ? 1f : 0f, Time.deltaTime / FadeSeconds);

		// Held through the fade-out once the weather ends; let go when the fade is over,
		// or when Heatstroke comes off while the weather still runs.
		if (Wanted && FinalAscentHotSun.Extreme) _redHeld = true;
		else if (Lift <= 0f || Wanted) _redHeld = false;
		// Red moves by deltaTime / 2, so a full deepening or easing takes 2 seconds.
		Red = Mathf.MoveTowards(Red, _redHeld ? 1f : 0f, Time.deltaTime / RedFade);

		FinalAscentHeatWave.Ensure();
		FinalAscentHeatDaze.Ensure();
	}

	/// <summary>
	/// A postfix, so the cycle's values for this frame are already set before they are blended.
	/// </summary>
	private static void Postfix(DayNightManager __instance)
	{
		if (Lift <= 0f || __instance.sun == null)
			return;

		// the intensity can only be raised (the cycle's own daytime level is the floor),
		// the color always asked for.
		float target = Mathf.Lerp(__instance.sun.intensity, Blazing, Lift);
		// Example: intensity 2 at Lift 0.5 gives a target of 4. A cycle already above 6 is left
		// alone.
		if (target > __instance.sun.intensity)
			__instance.sun.intensity = target;
		__instance.sun.color = Color.Lerp(
			__instance.sun.color, Color.Lerp(Glare, GlareRed, Red), Mathf.Lerp(GlareShare, 1f, Red) * Lift);

		// The sky turns with it - the cycle's own daytime sky sits behind the sun's,
		// so the sky takes its color as it fades up. Under the red the whole of it turns too.
		float sk = Mathf.Lerp(SkyShare, 1f, Red) * Lift;
		Shader.SetGlobalColor(TopKey, Color.Lerp(Shader.GetGlobalColor(TopKey), Color.Lerp(SkyHigh, SkyHighRed, Red), sk));
		Shader.SetGlobalColor(MidKey, Color.Lerp(Shader.GetGlobalColor(MidKey), Color.Lerp(SkyMid, SkyMidRed, Red), sk));
		Shader.SetGlobalColor(LowKey, Color.Lerp(Shader.GetGlobalColor(LowKey), Color.Lerp(SkyLow, SkyLowRed, Red), sk));

	}
}
