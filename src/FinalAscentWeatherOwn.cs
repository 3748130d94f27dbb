/*
 * Builds one WeatherEffect per weather of this mod (28 in all, registered in the order the class
 * comment lists) and hands each to FinalAscentWeather.Register. Each entry pairs a key string with
 * a label looked up by "weather." plus that key, and a Set delegate that receives the on/off flag.
 * The delegate switches the effect's runtime classes and, for the first twenty-one entries, logs
 * the change with a phrase picked by that flag. Where a sky class exposes a Wanted flag, the
 * delegate sets it before calling Run, so anything Run reads sees the new state.
 */
using HarmonyLib;
using UnityEngine;

namespace TrueFinalAscent;

// This mod's own weather - menu order: storm, rain, snow, sand, sleepfog, spores,
// poison, wisps, antigrav, shroomrain, cactusrain, floorlava, shockfrost, foodfrenzy,
// hayfever, dark, quake, blood, moon, petrify, sun, thunder, icefog, watch, flood,
// tsunami, avalanche, volcano.
internal static class FinalAscentWeatherOwn
{
	/// <summary>
	/// Register only adds entries; it does not switch any weather on.
	/// </summary>
	internal static void Register()
	{
		FinalAscentWeather.Register(new WeatherEffect
		{
			Key = "storm",
			Label = FinalAscentText.Get("weather.storm"),
			Set = on =>
			{
				// Windstorm, rain, blizzard and sandstorm all drive the one FinalAscentWindStorm
				// runner, told apart only by the Kind passed in.
				FinalAscentWindStorm.Run(FinalAscentWindStorm.Kind.Wind, on);
				Plugin.Log.LogInfo($"[FinalAscent] Windstorm {(on ? "rolls in." : "moves on.")}");
			},
		});
		FinalAscentWeather.Register(new WeatherEffect
		{
			Key = "rain",
			Label = FinalAscentText.Get("weather.rain"),
			Set = on =>
			{
				// Rain adds two extra runners on top of the shared storm, and all three get the
				// same flag, so turning rain off stops them together.
				FinalAscentWindStorm.Run(FinalAscentWindStorm.Kind.Rain, on);
				FinalAscentRainWet.Run(on);
				FinalAscentRainLens.Run(on);
				Plugin.Log.LogInfo($"[FinalAscent] Rain {(on ? "sets in." : "stops.")}");
			},
		});
		FinalAscentWeather.Register(new WeatherEffect
		{
			Key = "snow",
			Label = FinalAscentText.Get("weather.snow"),
			Set = on =>
			{
				FinalAscentWindStorm.Run(FinalAscentWindStorm.Kind.Snow, on);
				Plugin.Log.LogInfo($"[FinalAscent] Blizzard {(on ? "rolls in." : "moves on.")}");
			},
		});
		FinalAscentWeather.Register(new WeatherEffect
		{
			Key = "sand",
			Label = FinalAscentText.Get("weather.sand"),
			Set = on =>
			{
				FinalAscentWindStorm.Run(FinalAscentWindStorm.Kind.Sand, on);
				Plugin.Log.LogInfo($"[FinalAscent] Sandstorm {(on ? "hits." : "dies down.")}");
			},
		});
		FinalAscentWeather.Register(new WeatherEffect
		{
			Key = "sleepfog",
			Label = FinalAscentText.Get("weather.sleepfog"),
			Set = on =>
			{
				// Set before Run, so the sky flag already holds the new state when the fog's
				// runner starts or stops.
				FinalAscentSleepFogSky.Wanted = on;
				FinalAscentSleepFog.Run(on);
				Plugin.Log.LogInfo($"[FinalAscent] Sleeping Fog {(on ? "rolls in." : "dissolves.")}");
			},
		});
		FinalAscentWeather.Register(new WeatherEffect
		{
			Key = "spores",
			Label = FinalAscentText.Get("weather.spores"),
			Set = on =>
			{
				FinalAscentSporeSky.Wanted = on;
				FinalAscentSporeCloud.Run(on);
				Plugin.Log.LogInfo($"[FinalAscent] Spore Cloud {(on ? "rises." : "condenses and moves on.")}");
			},
		});
		FinalAscentWeather.Register(new WeatherEffect
		{
			Key = "poison",
			Label = FinalAscentText.Get("weather.poison"),
			Set = on =>
			{
				FinalAscentPoisonSky.Wanted = on;
				FinalAscentPoisonFog.Run(on);
				Plugin.Log.LogInfo($"[FinalAscent] Poison Fog {(on ? "rises." : "moves on - and leaves something behind.")}");
			},
		});
		FinalAscentWeather.Register(new WeatherEffect
		{
			Key = "wisps",
			Label = FinalAscentText.Get("weather.wisps"),
			Set = on =>
			{
				FinalAscentWisps.Run(on);
				Plugin.Log.LogInfo($"[FinalAscent] Will-o'-Wisps {(on ? "awaken - it gets dusky." : "go out.")}");
			},
		});
		FinalAscentWeather.Register(new WeatherEffect
		{
			Key = "antigrav",
			Label = FinalAscentText.Get("weather.antigrav"),
			Set = on =>
			{
				FinalAscentAntigrav.Run(on);
				Plugin.Log.LogInfo($"[FinalAscent] Antigravity {(on ? "sets in - the mountain lets go." : "fades out.")}");
			},
		});
		FinalAscentWeather.Register(new WeatherEffect
		{
			Key = "shroomrain",
			Label = FinalAscentText.Get("weather.shroomrain"),
			Set = on =>
			{
				FinalAscentShroomRain.Run(on);
				Plugin.Log.LogInfo($"[FinalAscent] Shroom Rain {(on ? "starts pattering down - the mountain sprouts." : "clears off.")}");
			},
		});
		FinalAscentWeather.Register(new WeatherEffect
		{
			Key = "cactusrain",
			Label = FinalAscentText.Get("weather.cactusrain"),
			Set = on =>
			{
				FinalAscentCactusRain.Run(on);
				Plugin.Log.LogInfo($"[FinalAscent] Cactus Rain {(on ? "- High Noon, it's raining cacti." : "moves on.")}");
			},
		});
		FinalAscentWeather.Register(new WeatherEffect
		{
			Key = "floorlava",
			Label = FinalAscentText.Get("weather.floorlava"),
			Set = on =>
			{
				FinalAscentFloorLava.Run(on);
				Plugin.Log.LogInfo($"[FinalAscent] The Floor Is Lava {(on ? "- about to heat up." : "- over.")}");
			},
		});
		FinalAscentWeather.Register(new WeatherEffect
		{
			Key = "shockfrost",
			Label = FinalAscentText.Get("weather.shockfrost"),
			Set = on =>
			{
				FinalAscentShockFrost.Run(on);
				Plugin.Log.LogInfo($"[FinalAscent] Flash Freeze {(on ? "- the world freezes over." : "- the ice gives way.")}");
			},
		});
		FinalAscentWeather.Register(new WeatherEffect
		{
			Key = "foodfrenzy",
			Label = FinalAscentText.Get("weather.foodfrenzy"),
			Set = on =>
			{
				FinalAscentFoodFrenzy.Run(on);
				Plugin.Log.LogInfo($"[FinalAscent] Food Frenzy {(on ? "- it rains food, and everyone gets hungry." : "subsides.")}");
			},
		});
		FinalAscentWeather.Register(new WeatherEffect
		{
			Key = "hayfever",
			Label = FinalAscentText.Get("weather.hayfever"),
			Set = on =>
			{
				FinalAscentHayFever.Run(on);
				Plugin.Log.LogInfo($"[FinalAscent] Hay Fever {(on ? "- pollen in the air, noses itch." : "subsides.")}");
			},
		});
		FinalAscentWeather.Register(new WeatherEffect
		{
			Key = "dark",
			Label = FinalAscentText.Get("weather.dark"),
			Set = on =>
			{
				FinalAscentDarkSky.Wanted = on;
				FinalAscentDarkness.Run(on);
				FinalAscentBlackout.Run(on);
				Plugin.Log.LogInfo($"[FinalAscent] Darkness {(on ? "descends - the light fades." : "lifts - the light returns.")}");
			},
		});
		FinalAscentWeather.Register(new WeatherEffect
		{
			Key = "quake",
			Label = FinalAscentText.Get("weather.quake"),
			Set = on =>
			{
				FinalAscentQuake.Run(on);
				Plugin.Log.LogInfo($"[FinalAscent] Earthquake {(on ? "starts - the mountain grows restless." : "calms down.")}");
			},
		});
		FinalAscentWeather.Register(new WeatherEffect
		{
			Key = "blood",
			Label = FinalAscentText.Get("weather.blood"),
			Set = on =>
			{
				FinalAscentBloodMoonSky.Wanted = on;
				FinalAscentBloodMoon.Run(on);
				Plugin.Log.LogInfo($"[FinalAscent] Blood Moon {(on ? "rises - company is coming." : "sets.")}");
			},
		});
		FinalAscentWeather.Register(new WeatherEffect
		{
			Key = "moon",
			Label = FinalAscentText.Get("weather.moon"),
			Set = on =>
			{
				FinalAscentBlueMoonSky.Wanted = on;
				FinalAscentBlueMoon.Run(on);
				// Harvest Moon: the extreme's regrowth; a mod's order marks the warm sky itself.
				bool harvest = on && FinalAscentWeather.RunsExtreme("moon");
				// Harvest Moon is only true when the moon is on and running its extreme. Mark is
				// skipped when the moon turns off, but Begin still gets false then.
				if (on) FinalAscentBlueMoonSky.Mark(harvest);
				FinalAscentHarvestMoon.Begin(harvest);
				Plugin.Log.LogInfo($"[FinalAscent] Blue Moon {(on ? "rises - the night draws in." : "sets.")}");
			},
		});
		FinalAscentWeather.Register(new WeatherEffect
		{
			Key = "petrify",
			Label = FinalAscentText.Get("weather.petrify"),
			Set = on =>
			{
				// Wanted comes first: FinalAscentPetrifySun.Run resets its counters, chooses
				// between the Sun and the Shadow from RunsExtreme, and starts or stops
				// FinalAscentPetrifyingShadow to match. Its Update keeps ticking until
				// FinalAscentPetrifySunSky.Lift reaches zero, so the petrification only stops once
				// the sky has faded.
				FinalAscentPetrifySunSky.Wanted = on;
				FinalAscentPetrifySun.Run(on);
				Plugin.Log.LogInfo($"[FinalAscent] Petrifying Sun {(on ? "on - the sky changes color." : "off - fading out.")}");
			},
		});
		FinalAscentWeather.Register(new WeatherEffect
		{
			Key = "sun",
			Label = FinalAscentText.Get("weather.sun"),
			Set = on =>
			{
				// Both flags must be set before Run: Run calls Adopt, whose log reads AmountNow
				// and RateNow, and RateNow halves the rate only when FinalAscentHotSun.Extreme
				// holds, which needs Weather true. At Normal level the 2 s figure then becomes 1 s
				// under Heatstroke.
				FinalAscentHotSunSky.Wanted = on;
				// Weather is what lets the roar play. Once it is false the roar fades toward
				// silence over its four-second fade. Heat keeps coming while
				// FinalAscentHotSunSky.Lift is above zero, and Lift falls by deltaTime/6 per
				// frame, so the burn ends about six seconds after the weather does.
				FinalAscentHotSun.Weather = on;
				// Turning off leaves the FA_HotSun object in place. Run(false) only resets the
				// counter and the log flags and rearms FinalAscentHeatDaze.
				FinalAscentHotSun.Run(on);
				// RunsExtreme is only read when the sun turns on; with Heatstroke the line reads
				// "on - fading up to noon (Heatstroke)."
				Plugin.Log.LogInfo(
					$"[FinalAscent] Burning Sun {(on ? "on - fading up to noon" +
					(FinalAscentWeather.RunsExtreme("sun") ? " (Heatstroke)." : ".") : "off - fading out.")}");
			},
		});
		// The last seven effects pass their Run method straight in as the Set delegate, so the
		// flag goes to it directly and nothing is logged here.
		FinalAscentWeather.Register(new WeatherEffect
		{
			Key = "thunder",
			Label = FinalAscentText.Get("weather.thunder"),
			Set = FinalAscentThunder.Run,
		});
		FinalAscentWeather.Register(new WeatherEffect
		{
			Key = "icefog",
			Label = FinalAscentText.Get("weather.icefog"),
			Set = FinalAscentIceFog.Run,
		});
		FinalAscentWeather.Register(new WeatherEffect
		{
			Key = "watch",
			Label = FinalAscentText.Get("weather.watch"),
			Set = FinalAscentScoutWatch.Run,
		});
		FinalAscentWeather.Register(new WeatherEffect
		{
			Key = "flood",
			Label = FinalAscentText.Get("weather.flood"),
			Set = FinalAscentFlood.Run,
		});
		FinalAscentWeather.Register(new WeatherEffect
		{
			Key = "tsunami",
			Label = FinalAscentText.Get("weather.tsunami"),
			Set = FinalAscentTsunami.Run,
		});
		FinalAscentWeather.Register(new WeatherEffect
		{
			Key = "avalanche",
			Label = FinalAscentText.Get("weather.avalanche"),
			Set = FinalAscentAvalanche.Run,
		});
		FinalAscentWeather.Register(new WeatherEffect
		{
			Key = "volcano",
			Label = FinalAscentText.Get("weather.volcano"),
			Set = FinalAscentVolcano.Run,
		});
	}
}
