/*
 * Registers 26 weather effects with FinalAscentWeather. Each pairs a key and a label from
 * FinalAscentText with a Set callback that turns its systems on or off, and most also log the
 * change. Defines FinalAscentPetrifySun, a singleton that adds petrification to the local player
 * while the Petrifying Sun sky is lit. Several callbacks set a sky patch's Wanted flag before
 * calling Run, so the sky fade and the effect follow the same toggle. The petrify sun reads
 * FinalAscentPetrifySunSky.Lift each frame and casts a shelter ray unless in the airport. On each
 * timed tick it skips spared or shielded players, adds status, and tallies how much came from the
 * sun.
 */
using Peak.Afflictions;
using UnityEngine;
using UnityEngine.Audio;

namespace TrueFinalAscent;

// Registers every weather layer this mod owns: its key, its label,
// and what turning it on or off does.
internal static class FinalAscentWeatherOwn
{
    /// <summary>
    /// The keys "sun" and "petrify" registered here are the same strings those classes use as Key
    /// with FinalAscentWeatherApi.
    /// </summary>
    internal static void Register()
    {
        FinalAscentWeather.Register(new WeatherEffect
        {
            Key = "storm",
            Label = FinalAscentText.Get("weather.storm"),
            Set = on =>
            {
                // Storm, rain, snow and sand all drive FinalAscentWindStorm and differ only in the
                // Kind passed.
                FinalAscentWindStorm.Run(FinalAscentWindStorm.Kind.Wind, on);
                Plugin.Log.LogInfo("[FinalAscent] Windstorm " +
                    (on ? "rolls in." : "moves on."));
            },
        });

        FinalAscentWeather.Register(new WeatherEffect
        {
            Key = "rain",
            Label = FinalAscentText.Get("weather.rain"),
            Set = on =>
            {
                // Rain adds wetness and a lens effect on top of the shared storm, all following
                // the same flag.
                FinalAscentWindStorm.Run(FinalAscentWindStorm.Kind.Rain, on);
                FinalAscentRainWet.Run(on);
                FinalAscentRainLens.Run(on);
                Plugin.Log.LogInfo(
                    "[FinalAscent] Rain " + (on ? "sets in." : "stops."));
            },
        });

        FinalAscentWeather.Register(new WeatherEffect
        {
            Key = "snow",
            Label = FinalAscentText.Get("weather.snow"),
            Set = on =>
            {
                FinalAscentWindStorm.Run(FinalAscentWindStorm.Kind.Snow, on);
                Plugin.Log.LogInfo("[FinalAscent] Blizzard " +
                    (on ? "rolls in." : "moves on."));
            },
        });

        FinalAscentWeather.Register(new WeatherEffect
        {
            Key = "sand",
            Label = FinalAscentText.Get("weather.sand"),
            Set = on =>
            {
                FinalAscentWindStorm.Run(FinalAscentWindStorm.Kind.Sand, on);
                Plugin.Log.LogInfo("[FinalAscent] Sandstorm " +
                    (on ? "hits." : "dies down."));
            },
        });

        FinalAscentWeather.Register(new WeatherEffect
        {
            Key = "sleepfog",
            Label = FinalAscentText.Get("weather.sleepfog"),
            Set = on =>
            {
                // Sky-backed weathers set their sky patch's Wanted flag first, then start or stop
                // the effect itself.
                FinalAscentSleepFogSky.Wanted = on;
                FinalAscentSleepFog.Run(on);
                Plugin.Log.LogInfo("[FinalAscent] Sleeping Fog " +
                    (on ? "rolls in." : "dissolves."));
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
                Plugin.Log.LogInfo("[FinalAscent] Spore Cloud " +
                    (on ? "rises." : "condenses and moves on."));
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
                Plugin.Log.LogInfo("[FinalAscent] Poison Fog " +
                    (on ? "rises." : "moves on - and leaves something behind."));
            },
        });

        FinalAscentWeather.Register(new WeatherEffect
        {
            Key = "wisps",
            Label = FinalAscentText.Get("weather.wisps"),
            Set = on =>
            {
                // Wisps have no sky flag here; only the effect's own Run is toggled.
                FinalAscentWisps.Run(on);
                Plugin.Log.LogInfo("[FinalAscent] Will-o'-Wisps " +
                    (on ? "awaken - it gets dusky." : "go out."));
            },
        });

        FinalAscentWeather.Register(new WeatherEffect
        {
            Key = "antigrav",
            Label = FinalAscentText.Get("weather.antigrav"),
            Set = on =>
            {
                FinalAscentAntigrav.Run(on);
                Plugin.Log.LogInfo("[FinalAscent] Antigravity " +
                    (on ? "sets in - the mountain lets go." : "fades out."));
            },
        });

        FinalAscentWeather.Register(new WeatherEffect
        {
            Key = "shroomrain",
            Label = FinalAscentText.Get("weather.shroomrain"),
            Set = on =>
            {
                FinalAscentShroomRain.Run(on);
                Plugin.Log.LogInfo("[FinalAscent] Shroom Rain " +
                    (on ? "starts pattering down - the mountain sprouts."
                        : "clears off."));
            },
        });

        FinalAscentWeather.Register(new WeatherEffect
        {
            Key = "cactusrain",
            Label = FinalAscentText.Get("weather.cactusrain"),
            Set = on =>
            {
                FinalAscentCactusRain.Run(on);
                Plugin.Log.LogInfo("[FinalAscent] Cactus Rain " +
                    (on ? "- High Noon, it's raining cacti."
                        : "moves on."));
            },
        });

        FinalAscentWeather.Register(new WeatherEffect
        {
            Key = "floorlava",
            Label = FinalAscentText.Get("weather.floorlava"),
            Set = on =>
            {
                FinalAscentFloorLava.Run(on);
                Plugin.Log.LogInfo("[FinalAscent] The Floor Is Lava " +
                    (on ? "- about to heat up." : "- over."));
            },
        });

        FinalAscentWeather.Register(new WeatherEffect
        {
            Key = "foodfrenzy",
            Label = FinalAscentText.Get("weather.foodfrenzy"),
            Set = on =>
            {
                FinalAscentFoodFrenzy.Run(on);
                Plugin.Log.LogInfo("[FinalAscent] Food Frenzy " +
                    (on ? "- it rains food, and everyone gets hungry."
                        : "subsides."));
            },
        });

        FinalAscentWeather.Register(new WeatherEffect
        {
            Key = "dark",
            Label = FinalAscentText.Get("weather.dark"),
            Set = on =>
            {
                // Darkness follows the sky-backed pattern: the sky flag first, then the effect.
                FinalAscentDarkSky.Wanted = on;
                FinalAscentDarkness.Run(on);
                Plugin.Log.LogInfo("[FinalAscent] Darkness " +
                    (on ? "descends - the light fades."
                        : "lifts - the light returns."));
            },
        });

        FinalAscentWeather.Register(new WeatherEffect
        {
            Key = "quake",
            Label = FinalAscentText.Get("weather.quake"),
            Set = on =>
            {
                FinalAscentQuake.Run(on);
                Plugin.Log.LogInfo("[FinalAscent] Earthquake " +
                    (on ? "starts - the mountain grows restless." : "calms down."));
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
                Plugin.Log.LogInfo("[FinalAscent] Blood Moon " +
                    (on ? "rises - company is coming." : "sets."));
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
                Plugin.Log.LogInfo("[FinalAscent] Blue Moon " +
                    (on ? "rises - the night draws in." : "sets."));
            },
        });

        FinalAscentWeather.Register(new WeatherEffect
        {
            Key = "petrify",
            Label = FinalAscentText.Get("weather.petrify"),
            Set = on =>
            {
                // Wanted is set before Run, whose on-path queries FinalAscentPetrifySunSky.HoldFor
                // for its log line.
                FinalAscentPetrifySunSky.Wanted = on;
                FinalAscentPetrifySun.Run(on);
                Plugin.Log.LogInfo("[FinalAscent] Petrifying Sun " +
                    (on ? "on - the sky changes color." : "off - fading out."));
            },
        });

        FinalAscentWeather.Register(new WeatherEffect
        {
            Key = "sun",
            Label = FinalAscentText.Get("weather.sun"),
            Set = on =>
            {
                // Both flags are set before Run: Wanted starts the sky fade that gates heat, and
                // Weather lets the roar start. Run itself only builds the component and resets its
                // counters.
                FinalAscentHotSunSky.Wanted = on;
                FinalAscentHotSun.Weather = on;
                FinalAscentHotSun.Run(on);
                Plugin.Log.LogInfo("[FinalAscent] Burning Sun " +
                    (on ? "on - fading up to noon." : "off - fading out."));
            },
        });

        // From here on, the callbacks pass the flag straight to Run with no log line of their own.
        FinalAscentWeather.Register(new WeatherEffect
        {
            Key = "thunder",
            Label = FinalAscentText.Get("weather.thunder"),
            Set = on => FinalAscentThunder.Run(on),
        });

        FinalAscentWeather.Register(new WeatherEffect
        {
            Key = "icefog",
            Label = FinalAscentText.Get("weather.icefog"),
            Set = on => FinalAscentIceFog.Run(on),
        });

        FinalAscentWeather.Register(new WeatherEffect
        {
            Key = "watch",
            Label = FinalAscentText.Get("weather.watch"),
            Set = on => FinalAscentScoutWatch.Run(on),
        });

        FinalAscentWeather.Register(new WeatherEffect
        {
            Key = "flood",
            Label = FinalAscentText.Get("weather.flood"),
            Set = on => FinalAscentFlood.Run(on),
        });

        FinalAscentWeather.Register(new WeatherEffect
        {
            Key = "tsunami",
            Label = FinalAscentText.Get("weather.tsunami"),
            Set = on => FinalAscentTsunami.Run(on),
        });

        FinalAscentWeather.Register(new WeatherEffect
        {
            Key = "avalanche",
            Label = FinalAscentText.Get("weather.avalanche"),
            Set = on => FinalAscentAvalanche.Run(on),
        });

        FinalAscentWeather.Register(new WeatherEffect
        {
            Key = "volcano",
            Label = FinalAscentText.Get("weather.volcano"),
            Set = on => FinalAscentVolcano.Run(on),
        });
    }
}

/// <summary>A sun that adds petrification while the player stands in its light.</summary>
internal sealed class FinalAscentPetrifySun : MonoBehaviour
{
    /// <summary>
    /// Tick interval in seconds for levels other than Relaxed, Extreme and Nightmare, so Normal and
    /// Impossible both use 2 s.
    /// </summary>
    internal float rate = 2f;
    /// <summary>
    /// Status per tick. The logs show it times 100, so 0.05 reads as 5 points, and Impossible
    /// doubles it to 10.
    /// </summary>
    internal float amount = 0.05f;

    // Seconds between ticks at Relaxed.
    private const float RateRelaxed = 3f;

    // Seconds between ticks at Extreme.
    private const float RateExtreme = 1.3333334f;

    private const float AmountDouble = 2f;

    // Seconds between ticks at Nightmare.
    private const float RateNightmare = 1f;

    private const float Reach = 1000f;

    /// <summary>
    /// Running tally of petrification this sun has added, kept no larger than the player's current
    /// petrifyAmount.
    /// </summary>
    private static int _fromSun;
    private static FinalAscentPetrifySun Instance;
    private static bool _roofTold;

    /// <summary>
    /// Clamps the tally down first. If petrification drops from 30 to 10 after the sun added 30,
    /// the sun is credited with 10.
    /// </summary>
    internal static int FromSun(Character me)
    {
        _fromSun = Mathf.Min(_fromSun, me.data.petrifyAmount);
        return _fromSun;
    }

    internal static void Run(bool on)
    {
        // Only turning on creates the persistent object; turning off with no instance returns just
        // below.
        if (on && Instance == null)
        {
            var go = new GameObject("FA_PetrifySun");
            DontDestroyOnLoad(go);
            Instance = go.AddComponent<FinalAscentPetrifySun>();
        }
        if (Instance == null)
        {
            return;
        }
        // Every one-time log flag is cleared, so each new spell reports its first tick and first
        // shield again.
        Instance.counter = 0f;
        Instance._told = false;
        Instance._shieldTold = false;
        _roofTold = false;
        if (on)
        {
            // The lead-in comes from FinalAscentWeatherBook.LeadOf through
            // FinalAscentPetrifySunSky.HoldFor and is used only in this log line.
            var lead = FinalAscentPetrifySunSky.HoldFor(
                FinalAscentWeatherBook.LeadOf(Key));
            Plugin.Log.LogInfo(
            $"[FinalAscent] Petrifying Sun level " +
            $"{FinalAscentWeatherApi.Level(Key)}: " +
            $"{Instance.AmountNow() * 100f:0} points every {Instance.RateNow():0.#}s, " +
            $"invulnerability protects, fade after {lead:0} s lead-in.");
        }
    }

    private bool _shieldTold;

    private float RateNow()
    {
        float interval;
        // Checked in order Relaxed, Nightmare, Extreme: Relaxed gives 3 s, Nightmare 1 s, Extreme
        // about 1.33 s, and anything else the rate field.
        if (FinalAscentWeatherApi.Relaxed(Key))
        {
            interval = RateRelaxed;
        }
        else if (FinalAscentWeatherApi.Nightmare(Key))
        {
            interval = RateNightmare;
        }
        else
        {
            interval = FinalAscentWeatherApi.Extreme(Key)
                ? RateExtreme
                : rate;
        }
        // The chosen interval goes through FinalAscentWeatherApi.F under the name "every".
        return FinalAscentWeatherApi.F(Key, "every", interval);
    }

    // Impossible: twice the amount, same period.
    private float AmountNow() => FinalAscentWeatherApi.F(Key, "amount",
        FinalAscentWeatherApi.Impossible(Key) ? amount * AmountDouble : amount);

    // Locked statuses, sunscreen, an open parasol, a held glider or a
    // protecting affliction keep the sun from adding stone.
    internal static bool Shielded(Character me)
    {
        // Returns on the first match. A missing data or refs object only skips the checks that
        // need it.
        if (me.statusesLocked)
        {
            return true;
        }
        if (me.data != null && me.data.wearingSunscreen)
        {
            return true;
        }
        var item = me.data != null ? me.data.currentItem : null;
        // A glider only has to be held, but a parasol must be open.
        if (item != null && (item.gliderHold
                || item.TryGetComponent<Parasol>(out var parasol)
                && parasol.isOpen))
        {
            return true;
        }
        var afflictions = me.refs == null ? null : me.refs.afflictions;
        if (afflictions == null)
        {
            return false;
        }
        // Either affliction type blocks stone, LavaResistance as well as Invulnerable.
        return afflictions.HasAfflictionType(
                   Affliction.AfflictionType.Invulnerable, out _)
               || afflictions.HasAfflictionType(
                   Affliction.AfflictionType.LavaResistance, out _);
    }

    private float counter;
    private bool _told;
    private const string Key = "petrify";

    private void Update()
    {
        // Gated on the sky's Lift alone, so stone keeps coming while the sky fades out after the
        // weather ends, and stops once Lift reaches zero.
        if (FinalAscentPetrifySunSky.Lift <= 0f)
        {
            return;
        }

        var me = Character.localCharacter;
        var day = DayNightManager.instance;
        // Same intensity floor of 5 as the Burning Sun, but with no bounds check.
        if (me == null || me.data == null || me.data.dead
            || day == null || day.sun == null
            || day.sun.intensity < 5f)
        {
            return;
        }

        // Outside the airport, terrain between the sun and the player
        // gives shelter.
        if (!FinalAscentHotSun.OpenAirport(Key, ref _roofTold))
        {
            // Shelter is tested before the timer advances, so time under cover does not count
            // toward the next tick.
            var hit = FinalAscentSunShelter.LineCheck(
                me.Center + day.sun.transform.forward * -1000f,
                me.Center,
                HelperFunctions.LayerType.AllPhysical,
                0f,
                QueryTriggerInteraction.Ignore);
            if (hit.transform != null
                && hit.transform.root != me.transform.root)
            {
                return;
            }
        }

        // The interval is re-read each frame, so a level change applies from the next comparison.
        counter += Time.deltaTime;
        if (counter > RateNow())
        {
            counter = 0f;
            // Unlike FinalAscentHotSun, sparing and shielding are checked after the timer fires
            // and the counter is reset, so a blocked tick is used up rather than deferred.
            if (FinalAscentWeatherApi.Spares(me, Key))
            {
                return;
            }
            if (Shielded(me))
            {
                if (!_shieldTold)
                {
                    _shieldTold = true;
                    Plugin.Log.LogInfo(
                        "[FinalAscent] Petrifying Sun: protected " +
                        "(invulnerable, sunscreen, parasol or glider) - no stone " +
                        "while that lasts.");
                }
                return;
            }
            // Called for its clamp before the new amount is added, so the tally never exceeds the
            // petrification the player still has.
            FromSun(me);
            // Captured so only the increase from this tick is credited. Max(0, ...) keeps a drop
            // during AddStatus from reducing the tally.
            var before = me.data.petrifyAmount;
            FinalAscentWeatherApi.AddStatus(
                Key,
                me.refs.afflictions,
                CharacterAfflictions.STATUSTYPE.Petrification,
                AmountNow());
            // The increase is credited to the sun only when FinalAscentWeatherApi.Books returns
            // true for this key.
            if (FinalAscentWeatherApi.Books(Key))
            {
                _fromSun += Mathf.Max(0, me.data.petrifyAmount - before);
            }
            // Logged once per Run, on the first tick that actually adds stone.
            if (!_told)
            {
                _told = true;
                Plugin.Log.LogInfo(
                    $"[FinalAscent] Petrifying Sun active: {AmountNow() * 100f:0} " +
                    $"points every {RateNow():0.#}s, time of day " +
                    $"{day.timeOfDay:0.0}, sun intensity " +
                    $"{day.sun.intensity:0.0}, level " +
                    $"{FinalAscentWeatherApi.Level(Key)}.");
            }
        }
    }
}
