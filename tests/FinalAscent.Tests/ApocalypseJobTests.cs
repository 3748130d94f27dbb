using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using Photon.Pun;
using Photon.Pun.StandIn;
using TMPro;
using TrueFinalAscent;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.StandIn;
using UnityEngine.UI;
using Xunit;

namespace FinalAscent.Tests
{
    [Collection("plugin")]
    public class ApocalypseJobTests
    {
        public ApocalypseJobTests(PluginFixture start)
        {
        }

        // Jobs 32, 33: the Apocalypse box ticked on the airport's boarding pass, and the window its pen opens.
        private static BoardingPass OpenWindow()
        {
            PhotonHost.StartOffline("airport");
            Host.LoadScene("Airport");
            FinalAscentApoLevel.Chosen = ApoLevel.Normal;
            BoardingPass pass = Object.FindObjectOfType<BoardingPass>(true);
            pass.Open();
            AccessTools.Method(typeof(BoardingPass), "UpdateAscent").Invoke(pass, null);
            GameObject box = GameObject.Find("FA_Apocalypse");
            box.GetComponentInChildren<Toggle>().isOn = true;
            Assert.True(FinalAscentApocalypse.Wanted);
            box.transform.Find("Edit").GetComponent<Button>().onClick.Invoke();
            return pass;
        }

        private static T Window<T>(string field) =>
            (T)AccessTools.Field(typeof(FinalAscentApoWindow), field)
                .GetValue(AccessTools.Field(typeof(FinalAscentApoWindow), "_instance").GetValue(null));

        // The pass's start with the window's choices: the island is loaded.
        private static void StartRun(BoardingPass pass)
        {
            FinalAscentApoWindow.CloseWithPass();
            pass.Open();
            pass.StartGame();
            Assert.True(Host.RunFramesUntil(() => !LoadingScreenHandler.loading, 10));
        }

        private static void Stop()
        {
            FinalAscentApoLevel.Chosen = ApoLevel.Normal;
            FinalAscentApocalypse.Choose(false);
            Host.LoadScene("Airport");
            Host.RunFrames(2);
        }

        // Every weather the cycle rolls at every place, 300 rolls each.
        private static HashSet<string> Rolled()
        {
            var dice = new System.Random(1234);
            var keys = new HashSet<string>();
            foreach (Place place in System.Enum.GetValues(typeof(Place)))
                for (int i = 0; i < 300; i++)
                {
                    WeatherRoll roll = FinalAscentWeatherCycle.Roll(place, true, (a, b) => dice.Next(a, b));
                    if (!roll.Empty) keys.Add(roll.Entry.Key);
                }
            return keys;
        }

        // Job 33: unticking every weather in the window keeps the last one ticked; the others go into the room at
        // the start and the cycle rolls only the last.
        [Fact]
        public void UntickedWeathersGoIntoTheRoomAndAreNeverRolled()
        {
            try
            {
                BoardingPass pass = OpenWindow();
                var checks = Window<Dictionary<string, Toggle>>("_checks");
                foreach (Toggle check in checks.Values) check.isOn = false;
                string last = checks.Keys.Last();
                Assert.True(checks[last].isOn);

                StartRun(pass);
                var room = (string)PhotonNetwork.CurrentRoom.CustomProperties[FinalAscentApoPicks.RoomKey];
                Assert.Contains(checks.Keys.First(), room.Split(','));
                Assert.DoesNotContain(last, room.Split(','));
                Assert.Equal(new[] { last }, Rolled());
            }
            finally
            {
                FinalAscentApoPicks.AllOn();
                Stop();
            }
        }

        // Job 40: the Cactus Ball button makes the local climber a ball once landed on the island, the cycle never rolls
        // the Cactus Rain, and no luggage spills a climbing aid.
        [Fact]
        public void CactusBallButtonRollsTheClimberUpAndDropsTheCactusRain()
        {
            Button ball = null;
            GameObject body = null;
            try
            {
                BoardingPass pass = OpenWindow();
                ball = Window<Button>("_ball");
                ball.onClick.Invoke();
                StartRun(pass);
                body = Character.localCharacter.gameObject;
                Character scout = body.GetComponent<Character>();
                Assert.True(Host.RunFramesUntil(() => FinalAscentBallBody.IsBall(scout), 300), "no ball");
                Assert.DoesNotContain("cactusrain", Rolled());
                // The beach's big luggage spills an item at each spot, its climbing spike swapped for another.
                Luggage big = System.Array.Find(Object.FindObjectsOfType<Luggage>(), one => one.name == "LuggageBig");
                int before = Item.ALL_ITEMS.Count;
                big.Interact_CastFinished(scout);
                Assert.Equal(before + big.spawnSpots.Count, Item.ALL_ITEMS.Count);
                Assert.DoesNotContain(Item.ALL_ITEMS.GetRange(before, big.spawnSpots.Count), item => item.GetComponent<ClimbingSpikeComponent>() != null);
            }
            finally
            {
                if (body != null) Object.Destroy(body);
                FinalAscentSpecialModes.SetSize(FinalAscentSize.Mode.None);
                Stop();
            }
        }

        // Job 40: an item the Cactus Ball carries and then drops lands on the beach instead of falling through it.
        [Fact]
        public void CactusBallDroppedItemLandsOnTheBeach()
        {
            GameObject body = null, food = null;
            try
            {
                BoardingPass pass = OpenWindow();
                Window<Button>("_ball").onClick.Invoke();
                StartRun(pass);
                body = Character.localCharacter.gameObject;
                Character scout = body.GetComponent<Character>();
                Assert.True(Host.RunFramesUntil(() => FinalAscentBallBody.IsBall(scout), 300), "no ball");
                Assert.True(Physics.Raycast(scout.Center, Vector3.down, out RaycastHit beach, 20f, HelperFunctions.terrainMapMask));
                food = PhotonNetwork.InstantiateItemRoom("Airplane Food", scout.Center + Vector3.up, Quaternion.identity);
                Item item = food.GetComponent<Item>();
                scout.refs.items.Equip(item);
                Host.RunFrames(10);
                scout.refs.items.DropItemRpc(0f, 0, item.transform.position, Vector3.zero, Quaternion.identity, null, false);
                Host.RunFrames(120);
                Assert.True(item.transform.position.y > beach.point.y - 0.5f, "the dropped item fell through the beach");
            }
            finally
            {
                if (food != null) Object.Destroy(food);
                if (body != null) Object.Destroy(body);
                FinalAscentSpecialModes.SetSize(FinalAscentSize.Mode.None);
                Stop();
            }
        }

        // An Apocalypse run at the level, started at the airport's pass with no weather left running, with a climber
        // on the island; the cycle's clock runs a second a frame until StopCycle.
        private static Character CycleRun(ApoLevel level)
        {
            FinalAscentWeather.Stop();
            PhotonHost.StartOffline("airport");
            Host.LoadScene("Airport");
            FinalAscentApocalypse.Choose(true);
            FinalAscentApoLevel.Chosen = level;
            StartRun(Object.FindObjectOfType<BoardingPass>(true));
            Host.FrameDelta = 1f;
            return Character.localCharacter;
        }

        private static void StopCycle(Character scout, float frame)
        {
            Host.FrameDelta = frame;
            if (scout != null)
            {
                // Dead first, so that a throw the cycle's weather still has him in (an avalanche's) ends with him.
                scout.data.dead = true;
                Host.RunFrames(1);
                Object.Destroy(scout.gameObject);
            }
            FinalAscentWeather.Stop();
            Stop();
        }

        // A weather the cycle chose ends with the run: back at the airport none is applied, and the room holds none.
        [Fact]
        public void ChosenWeatherEndsWhenThePartyIsBackAtTheAirport()
        {
            float frame = Host.FrameDelta;
            Character scout = null;
            try
            {
                scout = CycleRun(ApoLevel.Normal);
                Assert.True(Host.RunFramesUntil(() => FinalAscentWeather.Applied.Length > 0, 400), "no weather");
                Host.LoadScene("Airport");
                Host.RunFrames(2);
                Assert.Equal("", FinalAscentWeather.Chosen);
                Assert.Equal("", FinalAscentWeather.Applied);
                Assert.Equal("", PhotonNetwork.CurrentRoom.CustomProperties[FinalAscentWeather.ChosenKey]);
            }
            finally
            {
                StopCycle(scout, frame);
            }
        }

        // Job 38: a dead climber's card offers the round's weathers and modifiers; the picked weather runs next,
        // with the picked modifier.
        [Fact]
        public void DeadClimbersVotePicksTheNextWeatherAndModifier()
        {
            float frame = Host.FrameDelta;
            Character scout = null;
            try
            {
                scout = CycleRun(ApoLevel.Normal);
                scout.data.dead = true;
                Assert.True(Host.RunFramesUntil(() => GameObject.Find("FA_GhostVote") != null, 400), "no vote card");
                FinalAscentGhostVote.Round round = FinalAscentGhostVote.Current;
                string weather = round.Weathers.Last(k => !string.IsNullOrEmpty(k));
                string mod = round.Mods.First(k => k != null && k != "reroll" && k != "chaosroll" && k != "extreme");
                var card = GameObject.Find("FA_GhostVote");
                foreach (string key in new[] { weather, mod })
                    card.GetComponentsInChildren<Button>().Single(b => b.name == "Option " + key).onClick.Invoke();

                Assert.True(Host.RunFramesUntil(() => FinalAscentWeather.Chosen.Length > 0, 400), "no weather after the vote");
                Assert.Equal(weather, FinalAscentWeather.Chosen);
                Assert.Equal(mod, FinalAscentGhostVote.ActiveMod);
            }
            finally
            {
                if (scout != null) scout.data.dead = false;
                StopCycle(scout, frame);
            }
        }

        // Job 38: the vote's Energy modifier gives the living climber the Energy Drink's energy until the modifier's end,
        // without the drink's drowsy tail. The dice are seeded until the card comes, so that it offers Energy.
        [Fact]
        public void DeadClimbersVoteForEnergyBoostsTheLivingClimber()
        {
            float frame = Host.FrameDelta;
            Character scout = null;
            var dice = Random.state;
            try
            {
                scout = CycleRun(ApoLevel.Normal);
                scout.data.dead = true;
                Assert.True(Host.RunFramesUntil(() =>
                {
                    Random.InitState(7);
                    return GameObject.Find("FA_GhostVote") != null;
                }, 400), "no vote card");
                Assert.Contains("energy", FinalAscentGhostVote.Current.Mods);
                GameObject.Find("FA_GhostVote").GetComponentsInChildren<Button>().Single(b => b.name == "Option energy").onClick.Invoke();
                Assert.True(Host.RunFramesUntil(() => FinalAscentGhostVote.ActiveMod == "energy", 400), "the Energy modifier did not come");

                scout.data.dead = false;
                Peak.Afflictions.Affliction boost = null;
                Assert.True(Host.RunFramesUntil(() => scout.refs.afflictions.HasAfflictionType(Peak.Afflictions.Affliction.AfflictionType.FasterBoi, out boost), 5), "no energy boost");
                Assert.Equal(0f, ((Peak.Afflictions.Affliction_FasterBoi)boost).drowsyOnEnd);
                Assert.True(boost.totalTime > 5f, "the boost lasts only the drink's own time");
            }
            finally
            {
                Random.state = dice;
                if (scout != null) scout.data.dead = false;
                StopCycle(scout, frame);
            }
        }

        // Job 21: a campfire lit during a storm ends it, and the cycle rolls nothing while the climber stays at the
        // fire, whose plate the HUD shows, standing there as the fire moves the map on; once the climber leaves the
        // fire's radius the storm comes again.
        [Fact]
        public void LitCampfireEndsTheStormAndHoldsTheCycleUntilThePartyLeaves()
        {
            float frame = Host.FrameDelta;
            Character scout = null;
            try
            {
                FinalAscentApoPicks.Restore(string.Join(",", FinalAscentWeatherBook.All.Select(w => w.Key).Where(k => k != "storm")));
                scout = CycleRun(ApoLevel.Normal);
                Assert.True(Host.RunFramesUntil(() => FinalAscentWeather.Chosen == "storm", 400), "no storm");
                Campfire fire = Object.FindObjectsOfType<Campfire>().First(f => f.transform.parent.parent.name == "Beach_Campfire");
                scout.transform.position += fire.transform.position + Vector3.up - scout.Center;
                fire.Light_Rpc(true, 0f);
                Assert.Equal("", FinalAscentWeather.Chosen);
                Assert.Equal(Segment.Tropics, MapHandler.CurrentSegmentNumber);
                Assert.False(Host.RunFramesUntil(() => FinalAscentWeather.Chosen != "", 300), "the storm came at the fire");
                Assert.True(Vector3.Distance(scout.Center, fire.transform.position) < fire.moraleBoostRadius, "the climber left the fire");
                Assert.NotNull(GameObject.Find("TellaVel_CampfirePlate"));

                scout.transform.position += fire.transform.position + Vector3.forward * (fire.moraleBoostRadius + 5f) + Vector3.up - scout.Center;
                Assert.True(Host.RunFramesUntil(() => FinalAscentWeather.Chosen == "storm", 400), "the cycle stayed held");
            }
            finally
            {
                FinalAscentApoPicks.AllOn();
                StopCycle(scout, frame);
            }
        }

        // Job 42: an extreme Rain started from the F9 menu of a Manual run (FIERCE ticked) is named in the end
        // report's row by its title, no row by a bare key.
        [Fact]
        public void ExtremeRainFromTheMenuIsTitledInTheEndReport()
        {
            float frame = Host.FrameDelta;
            Character scout = null;
            try
            {
                FinalAscentWeather.Stop();
                BoardingPass pass = OpenWindow();
                Window<Toggle>("_manual").isOn = true;
                StartRun(pass);
                scout = Character.localCharacter;
                Host.PressKey(Key.F9);
                Host.RunFrames(1);
                GameObject menu = GameObject.Find("FA_WeatherWindow");
                Button rain = menu.GetComponentsInChildren<Button>().Single(b => b.name == "Row"
                    && b.GetComponentInChildren<TextMeshProUGUI>().text == FinalAscentWeather.Find("rain").Label);
                menu.GetComponentsInChildren<Transform>().Single(t => t.name == "FierceRow").GetComponentInChildren<Toggle>().isOn = true;
                rain.onClick.Invoke();
                Host.FrameDelta = 1f;
                Assert.True(Host.RunFramesUntil(() => FinalAscentWeather.Applied == "rain", 400), "no extreme rain");

                RunManager.Instance.EndGame();
                CanvasGroup box = null;
                Assert.True(Host.RunFramesUntil(() => (box = GameObject.Find("FA_WeatherReport")?.GetComponent<CanvasGroup>()) != null && box.alpha > 0.95f, 600), "no report");
                string[] texts = box.GetComponentsInChildren<TextMeshProUGUI>().Select(t => t.text).ToArray();
                Assert.Contains(string.Format(FinalAscentText.Get("weather.extreme"), FinalAscentText.Get("weather.rain")), texts);
                Assert.DoesNotContain(texts, t => t.StartsWith("weather."));
            }
            finally
            {
                FinalAscentSpecialModes.SetManual(false);
                StopCycle(scout, frame);
            }
        }

        // Job 37: at Nightmare the roll after a weather's end queues the next weather as extreme; it starts extreme
        // and the run's tally counts it under x.<key>. The dice are seeded so that a roll hits within the frames.
        [Fact]
        public void NightmareRollQueuesAnExtremeWeather()
        {
            float frame = Host.FrameDelta;
            Character scout = null;
            var dice = Random.state;
            try
            {
                scout = CycleRun(ApoLevel.Nightmare);
                // One roll in twenty hits at Nightmare, and a roll comes only after a weather ends: four seconds a
                // frame give the cycle over a hundred rolls.
                Host.FrameDelta = 4f;
                Assert.True(Host.RunFramesUntil(() => FinalAscentFierce.Pending, 6000), "no extreme roll");
                Host.FrameDelta = 1f;
                Assert.DoesNotContain(FinalAscentWeatherTally.Read().Keys, k => k.StartsWith("x."));
                Assert.True(Host.RunFramesUntil(() => FinalAscentWeatherTally.Read().Keys.Any(k => k.StartsWith("x.")), 600), "no extreme weather");
                Assert.False(FinalAscentFierce.Pending);
            }
            finally
            {
                Random.state = dice;
                FinalAscentFierce.Reset();
                StopCycle(scout, frame);
            }
        }
    }
}
