using System;
using Photon.Pun;
using Photon.Pun.StandIn;
using TrueFinalAscent;
using TrueFinalAscent.Api;
using UnityEngine;
using UnityEngine.StandIn;
using Xunit;
using Object = UnityEngine.Object;
using Kind = CharacterAfflictions.STATUSTYPE;

namespace FinalAscent.Tests
{
    // Each weather started as a mod starts it, with no banner, on a climber of the island; what it does to them.
    [Collection("plugin")]
    public class WeatherEffectTests
    {
        public WeatherEffectTests(PluginFixture start)
        {
        }

        // The climber the weather works on: the game's character prefab on the island, held by this client.
        private static void OnIsland(string key, TfaWeatherParams values, Action<Character> check)
        {
            PhotonHost.StartOffline("island");
            Host.LoadScene("WilIsland");
            GameObject body = Character.localCharacter.gameObject;
            Character scout = body.GetComponent<Character>();
            body.transform.position = new Vector3(0f, 5f, 0f);
            values ??= new TfaWeatherParams();
            values.Warn = false;
            try
            {
                Assert.Equal(TfaWeatherResult.Started, TfaWeather.Start("testmod", key, values));
                check(scout);
            }
            finally
            {
                // Ending weathers fade out over seconds (Antigravity's flicker takes 3 s) before their state is clear.
                TfaWeather.Stop("testmod");
                Object.Destroy(body);
                Host.RunFrames(4 * 60);
                Host.LoadScene("Airport");
            }
        }

        private static float Status(Character scout, Kind type) => scout.refs.afflictions.GetCurrentStatus(type);

        // Sleeping Fog: after its 2 s warm-up, a puff of 2.5 % drowsiness every 3 s.
        [Fact]
        public void SleepingFogMakesTheClimberDrowsy()
        {
            OnIsland("sleepfog", null, scout =>
            {
                Assert.True(Host.RunFramesUntil(() => Status(scout, Kind.Drowsy) > 0f, 600), "no drowsiness");
                Assert.Equal(0.025f, Status(scout, Kind.Drowsy), 4);
            });
        }

        // Spore Cloud: once the cloud is full, 2.5 % spores every 2.5 s standing, every 5 s crouched.
        [Fact]
        public void SporeCloudDosesACrouchedClimberHalfAsOften()
        {
            OnIsland("spores", null, scout =>
            {
                Assert.True(Host.RunFramesUntil(() => FinalAscentSporeSky.Full, 600), "the cloud never filled");
                float before = Status(scout, Kind.Spores);
                Host.RunFrames(650);
                float standing = Status(scout, Kind.Spores) - before;
                Host.HoldKey(UnityEngine.InputSystem.Key.LeftCtrl);
                Host.RunFrames(650);
                Host.ReleaseKey(UnityEngine.InputSystem.Key.LeftCtrl);
                float crouched = Status(scout, Kind.Spores) - before - standing;
                Assert.Equal(0.1f, standing, 4);
                Assert.Equal(0.05f, crouched, 4);
            });
        }

        // Antigravity: once the field is strong, the climber's body is pulled upward at a speed that stops growing, and
        // stamina does not come back.
        [Fact]
        public void AntigravityLiftsTheClimberAndHoldsStaminaBack()
        {
            OnIsland("antigrav", null, scout =>
            {
                scout.data.currentStamina = 0.5f;
                Assert.True(Host.RunFramesUntil(() => FinalAscentAntigrav.Lifting, 600), "the field never lifted");
                Host.RunFrames(30);
                Assert.True(scout.refs.hip.Rig.linearVelocity.y > 0.5f, "the hip was not pulled up: " + scout.refs.hip.Rig.linearVelocity);
                // The field steers the body to its rise speed, against the movement's drag: the rise levels off.
                Host.RunFrames(300);
                float rising = scout.refs.hip.Rig.linearVelocity.y;
                Host.RunFrames(300);
                Assert.Equal(rising, scout.refs.hip.Rig.linearVelocity.y, 1);
                Assert.Equal(0.5f, scout.data.currentStamina);
            });
        }

        // Food Frenzy: after a 3 s grace, hunger drains at 2.5 % a second; its explosive bites have the dynamite's explosion.
        [Fact]
        public void FoodFrenzyDrainsHunger()
        {
            OnIsland("foodfrenzy", null, scout =>
            {
                Host.RunFrames(4 * 60);
                Assert.InRange(Status(scout, Kind.Hunger), 0.02f, 0.03f);
                Assert.True(Host.RunFramesUntil(() => FinalAscentFoodLook.StillReady, 600), "the foods never got ready");
                Assert.NotNull(HarmonyLib.AccessTools.Field(typeof(FinalAscentFoodLook), "_blast").GetValue(null));
            });
        }

        // Earthquake without a warning: a climber on a wall 5 m up (which height alone would spare) falls for the quake's
        // 5 s and is thrown off it.
        [Fact]
        public void EarthquakeThrowsAClimberOffTheWall()
        {
            OnIsland("quake", new TfaWeatherParams().With("warn", 0f), scout =>
            {
                scout.data.isClimbing = true;
                Assert.True(Host.RunFramesUntil(() => scout.data.fallSeconds > 0f, 180), "the climber kept their grip");
                Host.RunFrames(2);
                Assert.True(scout.refs.hip.Rig.linearVelocity.magnitude > 5f, "the climber was not thrown: " + scout.refs.hip.Rig.linearVelocity);
            });
        }

        // Job 59, Seismic Shock (the Extreme quake) on a climber standing on the beach: each quake of its series throws
        // him, and each time he comes down on the ground and gets up where he fell, his root under his body (the first
        // time on the beach).
        [Fact]
        public void SeismicShockThrowsAStandingClimberAtEachQuake()
        {
            UnityEngine.Random.InitState(55);
            OnIsland("quake", new TfaWeatherParams { Tier = 3, Seconds = 300f }.With("warn", 0f), scout =>
            {
                string log = System.IO.Path.Combine(BepInEx.Paths.BepInExRootPath, "LogOutput.log");
                int from = System.IO.File.ReadAllText(log).Length;
                int series = int.MaxValue;
                for (int k = 1; k <= series; k++)
                {
                    Assert.True(Host.RunFramesUntil(() => scout.refs.hip.Rig.linearVelocity.magnitude > 20f, 1200), "quake " + k + " threw nothing");
                    var quakes = System.Text.RegularExpressions.Regex.Matches(System.IO.File.ReadAllText(log).Substring(from), @"Seismic Shock: quake \d+/(\d+)");
                    Assert.Equal(k, quakes.Count);
                    series = int.Parse(quakes[0].Groups[1].Value);
                    Assert.True(Host.RunFramesUntil(() => scout.refs.hip.Rig.linearVelocity.magnitude < 0.1f, 1200), "he never came to rest after quake " + k + ": " + scout.Center + " " + scout.refs.hip.Rig.linearVelocity);
                    Host.RunFrames(2);
                    Assert.Equal(0f, Vector3.Distance(Vector3.up, scout.Center - scout.transform.position), 3);
                    if (k == 1) Assert.True(scout.data.isGrounded && Mathf.Abs(scout.data.groundPos.y - 2f) < 0.001f, "the first throw did not land him on the beach: " + scout.Center);
                }
            });
        }

        // Job 66, the Watch: the Scoutmaster he brings hunts a climber 30 m apart from the group for 5 s, reaches him, and
        // leaves him once he is back with them; strayed again, he is grabbed and thrown (the throw's 30 % injury). Both
        // hunts take longer than the Watch's own span.
        [Fact]
        public void WatchHuntsAStrayAndLeavesHimWhenHeReturns()
        {
            OnIsland("watch", new TfaWeatherParams { Seconds = 600f }, scout =>
            {
                GameObject mate = PhotonNetwork.Instantiate("Character", new Vector3(3f, 5f, 0f), Quaternion.identity);
                GameObject stray = PhotonNetwork.Instantiate("Character", new Vector3(40f, 5f, 0f), Quaternion.identity);
                try
                {
                    Scoutmaster him = null;
                    Assert.True(Host.RunFramesUntil(() => Scoutmaster.GetPrimaryScoutmaster(out him) && him.currentTarget != null, 1200), "he hunted no one");
                    Assert.Same(stray.GetComponent<Character>(), him.currentTarget);
                    // Brought 300 m off, he has arrived by warps within his hunt's reach (70 m) of the stray.
                    Assert.True(Host.RunFramesUntil(() => Vector3.Distance(him.GetComponent<Character>().Center, stray.GetComponent<Character>().Center) < 70f, 120), "he never reached the stray");
                    stray.transform.position += new Vector3(6f, 6f, 0f) - stray.GetComponent<Character>().Center;
                    Assert.True(Host.RunFramesUntil(() => him.currentTarget == null, 60), "he kept hunting the climber back in the group");
                    stray.transform.position += new Vector3(40f, 3f, 0f) - stray.GetComponent<Character>().Center;
                    Assert.True(Host.RunFramesUntil(() => Status(stray.GetComponent<Character>(), Kind.Injury) >= 0.3f, 1800), "he never threw the stray");
                    Host.RunFrames(120);
                    Assert.Equal(0.3f, Status(stray.GetComponent<Character>(), Kind.Injury), 2);
                }
                finally
                {
                    Object.Destroy(mate);
                    Object.Destroy(stray);
                }
            });
        }

        // Job 66: when the Watch ends on a solo climber, the Scoutmaster comes to salute and leaves a gift from the
        // statue's bag.
        [Fact]
        public void WatchEndsWithTheScoutmastersSaluteGift()
        {
            OnIsland("watch", null, scout =>
            {
                Assert.True(Host.RunFramesUntil(() => Scoutmaster.GetPrimaryScoutmaster(out _), 1200), "he never came");
                int before = Item.ALL_ITEMS.Count;
                TfaWeather.Stop("testmod");
                Assert.True(Host.RunFramesUntil(() => Item.ALL_ITEMS.Count > before, 1800), "no gift was left");
                Assert.NotEqual(SpawnPool.None, Item.ALL_ITEMS[before].GetComponent<LootData>().spawnLocations & SpawnPool.NeverSpawn);
            });
        }

        // Avalanche: it slides down from the Tropics' camp over the Shore's ground onto a climber on the beach and hurts
        // him.
        [Fact]
        public void AvalancheSlidesOverTheBeachOntoTheClimber()
        {
            OnIsland("avalanche", null, scout =>
            {
                scout.transform.position = new Vector3(0f, 2f, 10f);
                Assert.True(Host.RunFramesUntil(() => Status(scout, Kind.Injury) > 0f, 6000), "the avalanche never reached the climber");
                // The slide plays on to its end (68 s) across scenes: it is run out here, else it carries the next test's climber.
                Host.RunFrames(68 * 60);
            });
        }

        // Burning Sun: in the open under a strong day sun, 2.5 % heat every 2 s; in the shade of the beach's crashed plane
        // none.
        [Fact]
        public void BurningSunHeatsAClimberInTheOpen()
        {
            OnIsland("sun", null, scout =>
            {
                Assert.True(Host.RunFramesUntil(() => Status(scout, Kind.Hot) > 0f, 600), "no heat");
                Assert.Equal(0.025f, Status(scout, Kind.Hot), 4);
                // Behind the plane's front half from the sun, for more than two burns' time.
                scout.transform.position += GameObject.Find("crashed plane").transform.Find("front half").position + DayNightManager.instance.sun.transform.forward * 8f + Vector3.up - scout.Center;
                float last = Status(scout, Kind.Hot);
                Assert.False(Host.RunFramesUntil(() => { float now = Status(scout, Kind.Hot), before = last; last = now; return now > before; }, 300), "burnt in the shade");
            });
        }

        // Tsunami: the wave rolls in after its 17 s lead and carries the climber along with it.
        [Fact]
        public void TsunamiCarriesTheClimberAway()
        {
            OnIsland("tsunami", null, scout =>
            {
                Assert.True(Host.RunFramesUntil(() => FinalAscentTsunami.Sweeping, 60 * 60), "the wave never took the climber");
                Host.RunFrames(10);
                Assert.True(Mathf.Abs(scout.refs.hip.Rig.linearVelocity.x) > 10f, "not carried: " + scout.refs.hip.Rig.linearVelocity);
            });
        }
    }
}
