using Photon.Pun;
using Photon.Pun.StandIn;
using TrueFinalAscent;
using TrueFinalAscent.Api;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.StandIn;
using Xunit;

namespace FinalAscent.Tests
{
    // Each weather's extreme form (and Pollen Season's and Flash Freeze's both forms), started through the API
    // with a climber on the island, read by what it does to the climber or the world.
    [Collection("plugin")]
    public class ExtremeWeatherTests
    {
        public ExtremeWeatherTests(PluginFixture start)
        {
        }

        private static Character Climber()
        {
            PhotonHost.StartOffline("island");
            Host.LoadScene("WilIsland");
            Character scout = Character.localCharacter;
            Host.RunFrames(3);
            return scout;
        }

        private static TfaWeatherParams Fierce => new TfaWeatherParams { Tier = 3, Warn = false };

        private static float Status(Character who, CharacterAfflictions.STATUSTYPE type) => who.refs.afflictions.GetCurrentStatus(type);

        private static void End(params Object[] made)
        {
            TfaWeather.Stop("testmod");
            Host.RunFrames(2);
            foreach (Object one in made)
            {
                Object.Destroy(one);
            }
            Host.RunFrames(1);
        }

        // Jobs 32, 37: a weather started with its warning announces itself with a banner on the HUD, in its text.
        [Fact]
        public void WarnedWeatherShowsItsBanner()
        {
            Character scout = Climber();
            Assert.Equal(TfaWeatherResult.Started, TfaWeather.Start("testmod", "dark", new TfaWeatherParams { Tier = 3, Warn = true }));
            try
            {
                Assert.True(Host.RunFramesUntil(() => GameObject.Find("FA_Banner") != null, 600), "no banner");
                string text = GameObject.Find("FA_Banner").GetComponentInChildren<TMPro.TextMeshProUGUI>().text;
                Assert.Equal(FinalAscentText.Get("warn.dark"), text);
                Assert.NotEqual("warn.dark", text);
            }
            finally
            {
                End(scout.gameObject);
            }
        }

        [Fact]
        public void BlackoutTiresAnUnlitClimber()
        {
            Character scout = Climber();
            Assert.Equal(TfaWeatherResult.Started, TfaWeather.Start("testmod", "dark", Fierce));
            try
            {
                Host.PressKey(Key.F);
                Assert.True(Host.RunFramesUntil(() => Status(scout, CharacterAfflictions.STATUSTYPE.Drowsy) > 0f, 4000),
                    "the dark never tired the unlit climber");
            }
            finally
            {
                End(scout.gameObject);
            }
        }

        // The Frost Veil: a climber inside another player's veil takes the cold; the fog's own cold is held off.
        [Fact]
        public void FrostVeilChillsAClimberNearAnother()
        {
            Character scout = Climber();
            GameObject other = PhotonNetwork.Instantiate("Character", new Vector3(5f, 2f, 10f), Quaternion.identity);
            Assert.Equal(TfaWeatherResult.Started, TfaWeather.Start("testmod", "icefog", Fierce.With("every", 30f)));
            try
            {
                Assert.True(Host.RunFramesUntil(() => Status(scout, CharacterAfflictions.STATUSTYPE.Cold) > 0f, 900),
                    "the veil beside the climber never chilled him");
            }
            finally
            {
                End(scout.gameObject, other);
            }
        }

        // The Supercell: metal in a climber's hand crackles under the extreme storm.
        [Fact]
        public void SupercellCracklesOnCarriedMetal()
        {
            Character scout = Climber();
            GameObject lantern = PhotonNetwork.Instantiate("0_Items/Lantern", scout.Center, Quaternion.identity);
            lantern.GetComponent<Item>().Interact(scout);
            Assert.Equal(TfaWeatherResult.Started, TfaWeather.Start("testmod", "thunder", Fierce.With("spacing", 10f)));
            try
            {
                Assert.True(Host.RunFramesUntil(() => GameObject.Find("FA_ThunderCrackle") != null, 600),
                    "no spark crackled on the carried lantern");
            }
            finally
            {
                End(scout.gameObject, lantern);
            }
        }

        // The Supervolcano: once a share of the span has played, a lava sea rises under the climber.
        [Fact]
        public void SupervolcanoLavaRisesUnderTheClimber()
        {
            Character scout = Climber();
            Assert.Equal(TfaWeatherResult.Started, TfaWeather.Start("testmod", "volcano", new TfaWeatherParams { Tier = 3, Warn = false, Seconds = 20f }));
            try
            {
                Assert.True(Host.RunFramesUntil(() => GameObject.Find("FA_SupervolcanoLava") != null, 1200), "no lava sea appeared");
                Transform lava = GameObject.Find("FA_SupervolcanoLava").transform;
                float first = lava.position.y;
                Host.RunFrames(60);
                Assert.True(lava.position.y > first, "the lava sea did not rise");
                Assert.True(lava.position.y < scout.Center.y);
            }
            finally
            {
                End(scout.gameObject);
            }
        }

        // Pollen Season sneezes the climber away; the Pollen Storm (extreme) throws him half again as high as the
        // level's own sneeze (13 m against Normal's 9 m, times 1.5).
        [Fact]
        public void PollenSeasonAndStormSneezeTheClimber()
        {
            float season = Sneeze(new TfaWeatherParams { Warn = false });
            float storm = Sneeze(Fierce);
            Assert.True(season > 0f, "Pollen Season never sneezed the climber");
            Assert.True(storm > season * 1.7f, "the Pollen Storm's sneeze was no stronger: " + storm + " vs " + season);
        }

        private static float Sneeze(TfaWeatherParams values)
        {
            Character scout = Climber();
            Rigidbody hip = scout.refs.hip.Rig;
            Assert.Equal(TfaWeatherResult.Started, TfaWeather.Start("testmod", "hayfever", values));
            try
            {
                // The tingle's nods of the head move the body by the head's share only, well under 1 m/s.
                Assert.True(Host.RunFramesUntil(() => hip.linearVelocity.magnitude > 1f, 3000), "no sneeze");
                return hip.linearVelocity.magnitude;
            }
            finally
            {
                End(scout.gameObject);
            }
        }

        // Job 57: the Pollen Storm sends the game's bee swarms (its Beehive's) after a climber: one hovers in, tuned as
        // the storm's, beyond the 14 m kept clear of him; a climber 12 m off it, within the storm's 15 m aggro ring, is
        // chased and stung.
        [Fact]
        public void PollenStormSendsBeeSwarmsAfterTheClimber()
        {
            Character scout = Climber();
            Assert.Equal(TfaWeatherResult.Started, TfaWeather.Start("testmod", "hayfever", Fierce));
            try
            {
                BeeSwarm swarm = null;
                Assert.True(Host.RunFramesUntil(() => (swarm = Object.FindObjectOfType<BeeSwarm>()) != null, 600), "no swarm came");
                Host.RunFrames(1);
                Assert.Equal(1e6f, swarm.maxHiveDistance);
                Assert.InRange(Vector3.Distance(swarm.transform.position, scout.Center) * CharacterStats.unitsToMeters, 14f, 30f);

                // He stays 12 m off where it hovered (no ground there to stand on).
                Vector3 spot = swarm.transform.position + Vector3.right * (12f / CharacterStats.unitsToMeters);
                Assert.True(Host.RunFramesUntil(() =>
                {
                    scout.transform.position += spot - scout.Center;
                    return Status(scout, CharacterAfflictions.STATUSTYPE.Poison) > 0f;
                }, 600), "the swarm never stung");
                Assert.Same(scout, swarm.currentAggroCharacter);
            }
            finally
            {
                End(scout.gameObject);
            }
        }

        // Holding secondary (the right mouse button) with an empty hand through the tingle covers the sneeze: it throws
        // nothing.
        [Fact]
        public void HoldingSecondaryCoversTheSneeze()
        {
            Character scout = Climber();
            Assert.Equal(TfaWeatherResult.Started, TfaWeather.Start("testmod", "hayfever", new TfaWeatherParams { Warn = false }));
            Host.HoldMouseButton(1);
            try
            {
                Assert.True(Host.RunFramesUntil(() => FinalAscentHayFever.Covering(scout), 3000), "the sneeze was never covered");
                Assert.True(Host.RunFramesUntil(() => !FinalAscentHayFever.Tingling, 600), "no sneeze");
                Host.RunFrames(2);
                // No throw: only the nods' share of the head (a few cm/s) moves the body.
                Assert.InRange(scout.refs.hip.Rig.linearVelocity.magnitude, 0f, 0.2f);
            }
            finally
            {
                Host.ReleaseMouseButton(1);
                End(scout.gameObject);
            }
        }

        // The day's sun and moon follow the hour; Darkness dims them, and once it ends they come back.
        [Fact]
        public void DaysLightsFollowTheHourAndComeBackAfterDarkness()
        {
            Character scout = Climber();
            Host.RunFrames(600); // the skies of weathers before fade out
            DayNightManager day = DayNightManager.instance;
            day.timeOfDay = 0f;
            Host.RunFrames(1);
            Assert.Equal(0f, day.sun.intensity);
            Assert.True(day.moon.intensity > 0.9f, "no moon at midnight");
            day.timeOfDay = 12f;
            Host.RunFrames(1);
            float noon = day.sun.intensity;
            Assert.True(noon > 0.9f && day.moon.intensity == 0f, "no sun at noon");
            Assert.Equal(TfaWeatherResult.Started, TfaWeather.Start("testmod", "dark", new TfaWeatherParams { Warn = false }));
            try
            {
                Assert.True(Host.RunFramesUntil(() => FinalAscentDarkSky.Full, 600), "the dark never fell");
                Assert.True(day.sun.intensity < 0.01f, "the sun was not dimmed");
                TfaWeather.Stop("testmod");
                Assert.True(Host.RunFramesUntil(() => FinalAscentDarkSky.Lift <= 0f, 600), "the dark never lifted");
                Host.RunFrames(1);
                Assert.InRange(day.sun.intensity, noon * 0.95f, noon * 1.05f);
            }
            finally
            {
                End(scout.gameObject);
            }
        }

        // Flash Freeze bites a climber on the rock with cold while it holds; Deep Freeze (extreme) bites more often.
        [Fact]
        public void FlashFreezeAndDeepFreezeBiteAClimberOnTheRock()
        {
            float freeze = Bites(new TfaWeatherParams { Warn = false, Seconds = 60f });
            float deep = Bites(new TfaWeatherParams { Tier = 3, Warn = false, Seconds = 60f });
            Assert.True(freeze > 0f, "Flash Freeze never reached the climber");
            Assert.True(deep > freeze, "Deep Freeze bit no harder: " + deep + " vs " + freeze);
        }

        private static float Bites(TfaWeatherParams values)
        {
            Character scout = Climber();
            scout.data.isClimbing = true;
            Assert.Equal(TfaWeatherResult.Started, TfaWeather.Start("testmod", "shockfrost", values));
            try
            {
                Assert.True(Host.RunFramesUntil(() => FinalAscentShockFrost.Effective, 1200), "the freeze never held");
                Host.RunFrames(600);
                return Status(scout, CharacterAfflictions.STATUSTYPE.Cold);
            }
            finally
            {
                End(scout.gameObject);
            }
        }

        // Under the flood's water a held oxygen tank gives the breaths: no drowning, and the tank runs down.
        [Fact]
        public void OxygenTankKeepsASubmergedClimbersAirUp()
        {
            Character scout = Climber();
            GameObject tank = Object.Instantiate(FinalAscentOxygen.Template, scout.Center, Quaternion.identity);
            tank.SetActive(true);
            Item held = tank.GetComponent<Item>();
            held.Interact(scout);
            Assert.Equal(TfaWeatherResult.Started, TfaWeather.Start("testmod", "flood", new TfaWeatherParams { Level = 40f, Warn = false }.With("air", 5f)));
            try
            {
                Assert.True(Host.RunFramesUntil(() => FinalAscentFlood.Covers(scout.Head), 4000), "the water never covered the climber");
                Host.RunFrames(60 * 10);
                Assert.Equal(0f, Status(scout, CharacterAfflictions.STATUSTYPE.Injury));
                Assert.True(held.useRemainingPercentage < 1f, "the tank was not breathed from");
            }
            finally
            {
                End(scout.gameObject, tank);
            }
        }

        // Job 31: a held oxygen tank holds off the poison of the cloud a spore shroom bursts into when walked into, and
        // runs down for it.
        [Fact]
        public void OxygenTankHoldsOffAShroomCloudsPoison()
        {
            Character scout = Climber();
            GameObject tank = Object.Instantiate(FinalAscentOxygen.Template, scout.Center, Quaternion.identity);
            tank.SetActive(true);
            Item held = tank.GetComponent<Item>();
            held.Interact(scout);
            try
            {
                TriggerEvent shroom = GameObject.Find("Jungle_SporeMushroom").GetComponent<TriggerEvent>();
                scout.transform.position += shroom.transform.position + new Vector3(0f, 1f, -6f) - scout.Center;
                Assert.True(Walking.WalkUntil(scout, () => shroom.transform.position, () => shroom.triggered, 600), "the shroom walked into did not burst");
                Assert.Equal(0f, Status(scout, CharacterAfflictions.STATUSTYPE.Poison));
                Assert.True(held.useRemainingPercentage < 1f, "the tank held nothing off");
            }
            finally
            {
                End(scout.gameObject, tank);
            }
        }

        // The Petrifying Sun turns a climber in full sunlight to stone; at the extreme the Petrifying Shadow settles
        // in instead and the sunlit climber stays as he is.
        [Fact]
        public void PetrifyingShadowSparesTheSunlitClimber()
        {
            Assert.True(Stone(new TfaWeatherParams { Warn = false }, false) > 0, "the Petrifying Sun never petrified the sunlit climber");
            Assert.Equal(0f, Stone(Fierce, true));
        }

        private static float Stone(TfaWeatherParams values, bool shadow)
        {
            Character scout = Climber();
            DayNightManager.instance.timeOfDay = 12f;
            Assert.Equal(TfaWeatherResult.Started, TfaWeather.Start("testmod", "petrify", values));
            try
            {
                Assert.True(Host.RunFramesUntil(() => FinalAscentPetrifyingShadow.Settled == shadow && FinalAscentPetrifySunSky.Lift >= 1f, 3000), "the sky never lifted");
                Host.RunFrames(600);
                return Status(scout, CharacterAfflictions.STATUSTYPE.Petrify);
            }
            finally
            {
                End(scout.gameObject);
            }
        }
    

        // The Crimson Hunt: the blood moon's pack is two fifths bigger (5 becomes 7), and every one of it hunts
        // with its red glow.
        [Fact]
        public void CrimsonHuntSendsABiggerGlowingPack()
        {
            Character scout = Climber();
            DayNightManager.instance.timeOfDay = 22f;
            Assert.Equal(TfaWeatherResult.Started, TfaWeather.Start("testmod", "blood", Fierce.With("pack", 5f).With("cap", 50f)));
            try
            {
                Assert.True(Host.RunFramesUntil(() => Glows() >= 5, 3000),
                    "no hunter of the pack glowed");
                Host.RunFrames(120);
                Assert.Equal(7, Glows());
            }
            finally
            {
                End(scout.gameObject);
            }
        }

        private static int Glows()
        {
            int glows = 0;
            foreach (Transform one in Object.FindObjectsOfType<Transform>())
            {
                glows += one.name == "FA_CrimsonGlow" ? 1 : 0;
            }
            return glows;
        }
    

        // The Harvest Moon: berries grow back on the island's bushes under the extreme blue moon.
        [Fact]
        public void HarvestMoonRegrowsABerry()
        {
            Character scout = Climber();
            // The beach's bushes stand 25 units ahead of the spawn; the moon grows those within 35 m (22 units).
            scout.transform.position += Vector3.forward * 15f;
            DayNightManager.instance.timeOfDay = 22f;
            Assert.Equal(TfaWeatherResult.Started, TfaWeather.Start("testmod", "moon", Fierce));
            Item berry = null;
            try
            {
                Assert.True(Host.RunFramesUntil(() => (berry = System.Array.Find(Object.FindObjectsOfType<Item>(), one => one.name.StartsWith("Winterberry"))) != null, 3000),
                    "no berry grew back");
            }
            finally
            {
                End(berry != null ? new Object[] { scout.gameObject, berry.gameObject } : new Object[] { scout.gameObject });
            }
        }
    }
}
