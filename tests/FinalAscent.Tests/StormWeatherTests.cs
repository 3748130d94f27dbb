using System.Linq;
using Photon.Pun;
using Photon.Pun.StandIn;
using TrueFinalAscent;
using TrueFinalAscent.Api;
using UnityEngine;
using UnityEngine.StandIn;
using Xunit;

namespace FinalAscent.Tests
{
    // The extreme forms of weathers 43-56 and the storm frames that go on without a visual, each started
    // through the mod API with a climber on the island.
    [Collection("plugin")]
    public class StormWeatherTests
    {
        private const int Extreme = 3;
        private const string Island = "WilIsland";

        public StormWeatherTests(PluginFixture start)
        {
        }

        private static Character Climber(Vector3 at)
        {
            PhotonHost.StartOffline("storm");
            Host.LoadScene(Island);
            Character scout = Character.localCharacter;
            scout.transform.position = at;
            return scout;
        }

        // The island's beach, its flat ground on the terrain layer where the climbers spawn.
        private static readonly Vector3 Beach = new Vector3(0f, 2f, 0f);

        private static void End(Character scout)
        {
            TfaWeather.Stop("testmod");
            Host.RunFrames(2);
            Object.Destroy(scout.gameObject);
            Host.LoadScene("Airport");
        }

        // Without the scene's wind sphere the dust visual is null on purpose; the gale still cools and pushes, the body's
        // damping levelling its speed off (well under 100 m/s after six seconds more).
        [Fact]
        public void WindstormWithoutItsWindSphereStillCoolsAndPushes()
        {
            Character scout = Climber(Vector3.zero);
            try
            {
                Assert.Equal(TfaWeatherResult.Started, TfaWeather.Start("testmod", "storm"));
                Host.RunFrames(60);
                scout.refs.afflictions.AddStatus(CharacterAfflictions.STATUSTYPE.Hot, 0.5f);
                Host.RunFrames(100);
                Assert.True(scout.refs.afflictions.GetCurrentStatus(CharacterAfflictions.STATUSTYPE.Hot) < 0.49f, "the gale never cooled");
                Assert.True(scout.refs.hip.Rig.linearVelocity.magnitude > 0f, "the gale never pushed");
                Host.RunFrames(300);
                Assert.InRange(scout.refs.hip.Rig.linearVelocity.magnitude, 1f, 100f);
            }
            finally
            {
                End(scout);
            }
        }

        // Antigravity pulls the balloons' float away, but a climber under the flood's water who does not sink
        // keeps the game's float (job 51).
        [Fact]
        public void AntigravityLeavesTheFloatOfAClimberUnderWater()
        {
            Character scout = Climber(Beach);
            try
            {
                Assert.Equal(TfaWeatherResult.Started, TfaWeather.Start("testmod", "flood", new TfaWeatherParams { Level = 40f }));
                Assert.True(Host.RunFramesUntil(() => FinalAscentFlood.Covers(scout.Head), 4000), "the water never covered the climber");
                FinalAscentWeather.Start("antigrav", 0f);
                Assert.True(Host.RunFramesUntil(() => FinalAscentAntigrav.Pull() > 0.5f, 4000), "the field never pulled");
                Host.RunFrames(2);
                Assert.Equal(1f, scout.refs.movement.balloonFloatMultiplier);

                scout.transform.position = new Vector3(0f, 300f, 0f);
                Host.RunFrames(2);
                Assert.Equal(0f, scout.refs.movement.balloonFloatMultiplier);
            }
            finally
            {
                FinalAscentWeather.Stop();
                End(scout);
            }
        }

        // The extreme wisps are a swarm: half as many again as the level's six, every one a swarm wisp.
        [Fact]
        public void ExtremeWispsComeAsASwarm()
        {
            Character scout = Climber(Vector3.zero);
            try
            {
                Assert.Equal(TfaWeatherResult.Started, TfaWeather.Start("testmod", "wisps", new TfaWeatherParams { Tier = Extreme }));
                Assert.True(Host.RunFramesUntil(() => Object.FindObjectsOfType<FinalAscentWisp>().Length > 0, 2000), "no wisp was lit");
                Host.RunFrames(200);
                FinalAscentWisp[] lit = Object.FindObjectsOfType<FinalAscentWisp>();
                Assert.Equal(9, lit.Length);
                Assert.All(lit, one => Assert.Equal(8, one.Kind));
            }
            finally
            {
                End(scout);
            }
        }

        // The extreme storm's tornado builds up about 100 m off, touches down and drifts toward the group (its path is a
        // random walk whose pull toward the group grows over the first 40 s: it is given two minutes, and four more to
        // catch him), carries the climber it catches up to its throw height over its base and throws him off.
        [Fact]
        public void ExtremeStormSendsATornadoThatCatchesAndThrowsTheClimber()
        {
            Character scout = Climber(Beach);
            try
            {
                Assert.Equal(TfaWeatherResult.Started, TfaWeather.Start("testmod", "storm", new TfaWeatherParams { Tier = Extreme, Seconds = 600f }));
                Tornado tornado = null;
                Assert.True(Host.RunFramesUntil(() => (tornado = Object.FindObjectOfType<Tornado>()) != null, 1200), "no tornado touched down");
                float first = Flat(tornado.transform.position - scout.Center);
                Assert.InRange(first, 85f, 115f);
                Assert.True(Host.RunFramesUntil(() => Flat(tornado.transform.position - scout.Center) < 50f, 7200), "the tornado did not come closer");
                Assert.True(Host.RunFramesUntil(() => FinalAscentTornado.CaughtOf(tornado).Contains(scout), 14400), "the tornado never caught the climber");
                Assert.True(Host.RunFramesUntil(() => FinalAscentTornado.IgnoredOf(tornado).Contains(scout), 1200), "the climber was never thrown");
                Assert.True(scout.Center.y - tornado.transform.position.y > FinalAscentTornado.ThrowHeight(), "thrown before the throw height");
            }
            finally
            {
                End(scout);
            }
        }

        // The extreme storm only shows itself: taking over from a gale that gripped the climber, it lets go of his grip.
        [Fact]
        public void ExtremeStormLetsGoOfTheGalesGrip()
        {
            Character scout = Climber(Beach);
            try
            {
                Assert.Equal(TfaWeatherResult.Started, TfaWeather.Start("testmod", "storm"));
                Assert.True(Host.RunFramesUntil(() => scout.refs.climbing.climbingStamMinimumMultiplier > 1f, 600), "the gale never gripped");
                TfaWeather.Stop("testmod");
                Host.RunFrames(1);
                Assert.Equal(TfaWeatherResult.Started, TfaWeather.Start("testmod", "storm", new TfaWeatherParams { Tier = Extreme, Warn = false }));
                Host.RunFrames(60);
                Assert.Equal(1f, scout.refs.climbing.climbingStamMinimumMultiplier);
            }
            finally
            {
                End(scout);
            }
        }

        private static float Flat(Vector3 v) => new Vector2(v.x, v.z).magnitude * CharacterStats.unitsToMeters;

        // The downpour brings its water up under the group though no rain visual is made here (this machine
        // has no climber of its own in view, so the storm draws no drops).
        [Fact]
        public void DownpourRaisesItsWaterWithoutAVisual()
        {
            Character scout = Climber(new Vector3(0f, 200f, 0f));
            Character.localCharacter = null;
            try
            {
                Assert.Equal(TfaWeatherResult.Started, TfaWeather.Start("testmod", "rain", new TfaWeatherParams { Tier = Extreme }));
                Assert.True(Host.RunFramesUntil(() => FinalAscentFlood.Covers(scout.Center + Vector3.down * 25f), 600), "no water came");
                Assert.True(FinalAscentFlood.Driven);
                float start = FinalAscentFlood.WeatherLevel;
                Host.RunFrames(300);
                Assert.True(FinalAscentFlood.WeatherLevel > start + 5f, "the water did not rise");
            }
            finally
            {
                End(scout);
            }
        }

        // The extreme floor lava is a cursed floor: a climber standing on the terrain takes the level's dose of
        // curse at its pace.
        [Fact]
        public void CursedFloorDosesAClimberOnTheGround()
        {
            Character scout = Climber(Beach);
            try
            {
                Assert.Equal(TfaWeatherResult.Started, TfaWeather.Start("testmod", "floorlava", new TfaWeatherParams { Tier = Extreme, Warn = false }.With("hold", 0f)));
                Assert.True(Host.RunFramesUntil(() => scout.refs.afflictions.GetCurrentStatus(CharacterAfflictions.STATUSTYPE.Curse) > 0f, 600), "no curse");
                Assert.Equal(0.061f, scout.refs.afflictions.GetCurrentStatus(CharacterAfflictions.STATUSTYPE.Curse), 3);
                Assert.Equal(0f, scout.refs.afflictions.GetCurrentStatus(CharacterAfflictions.STATUSTYPE.Hot));
            }
            finally
            {
                End(scout);
            }
        }

        // The hailstorm's stones glance off the open parasol a climber holds; once it closes they chill him far more.
        [Fact]
        public void HailChillsAClimberInTheOpenButNotUnderAParasol()
        {
            Character before = Character.localCharacter;
            Character scout = Climber(Beach);
            GameObject held = PhotonNetwork.Instantiate("0_Items/Parasol", scout.Center, Quaternion.identity);
            Parasol parasol = held.GetComponent<Parasol>();
            scout.refs.items.Equip(held.GetComponent<Item>());
            try
            {
                Use();
                Host.RunFrames(120); // the scene's camera follows the climber up; the stones fall around it
                Assert.Equal(TfaWeatherResult.Started, TfaWeather.Start("testmod", "snow", new TfaWeatherParams { Tier = Extreme, Warn = false }));
                Host.RunFrames(300); // the storm comes up to strength
                float was = scout.refs.afflictions.GetCurrentStatus(CharacterAfflictions.STATUSTYPE.Cold);
                Host.RunFrames(600);
                float under = scout.refs.afflictions.GetCurrentStatus(CharacterAfflictions.STATUSTYPE.Cold) - was;
                Use();
                Host.RunFrames(600);
                float open = scout.refs.afflictions.GetCurrentStatus(CharacterAfflictions.STATUSTYPE.Cold) - was - under;
                // A slanted stone may slip in under the canopy's rim now and then; the open sky chills several times more.
                Assert.True(open > 0f && open > under * 2f, $"the parasol did not keep the stones off ({under} under it, {open} in the open)");
            }
            finally
            {
                End(scout);
                Object.Destroy(held);
                Character.localCharacter = before;
            }
        }

        // A click of the use button: the held item's use.
        private static void Use()
        {
            Host.HoldMouseButton(0);
            Host.RunFrames(1);
            Host.ReleaseMouseButton(0);
            Host.RunFrames(1);
        }

        // When an extreme Cactus Rain ends, High Noon comes to the stage: every third of the beach's luggage holds dynamite at
        // Extreme, and opened spills it onto the beach. Thrown onto the ground beside the climber, one explodes and hurts him
        // by the softened share of its blast.
        [Fact]
        public void HighNoonRigsTheStagesLuggageAfterTheExtremeCactusRain()
        {
            Character scout = Climber(new Vector3(0f, 5f, 0f));
            var cases = new System.Collections.Generic.List<Luggage>(Object.FindObjectOfType<MapHandler>().segments[0].segmentParent.GetComponentsInChildren<Luggage>());
            try
            {
                Assert.Equal(TfaWeatherResult.Started, TfaWeather.Start("testmod", "cactusrain", new TfaWeatherParams { Tier = Extreme, Warn = false }));
                Host.RunFrames(30);
                TfaWeather.Stop("testmod");
                Assert.True(Host.RunFramesUntil(() => cases.Exists(FinalAscentHighNoon.IsRigged), 600), "no luggage was rigged");
                Luggage rigged = Assert.Single(cases.FindAll(FinalAscentHighNoon.IsRigged));
                int before = Item.ALL_ITEMS.Count;
                rigged.Interact_CastFinished(scout);
                Assert.NotEqual(before, Item.ALL_ITEMS.Count);
                var spilt = Item.ALL_ITEMS.GetRange(before, Item.ALL_ITEMS.Count - before);
                Assert.All(spilt, item => Assert.NotNull(item.GetComponent<Dynamite>()));
                // Spilt at the case's foot, it rests on the beach.
                Host.RunFrames(60);
                Assert.All(spilt, item => Assert.Equal(Beach.y, item.transform.position.y, 2));
                Item thrown = spilt[0];
                float unhurt = scout.refs.afflictions.GetCurrentStatus(CharacterAfflictions.STATUSTYPE.Injury);
                thrown.transform.position = scout.Center + new Vector3(1f, 2f, 0f);
                Assert.True(Host.RunFramesUntil(() => thrown == null, 300), "the dynamite did not explode");
                float full = Resources.Load<GameObject>("0_Items/Dynamite").GetComponent<Dynamite>().explosionPrefab.GetComponent<AOE>().statusAmount;
                float hurt = scout.refs.afflictions.GetCurrentStatus(CharacterAfflictions.STATUSTYPE.Injury) - unhurt;
                Assert.InRange(hurt, 0.5f * full * FinalAscentHighNoonBlast.InjuryShare, full * FinalAscentHighNoonBlast.InjuryShare);
            }
            finally
            {
                FinalAscentBallMode.Clear("test over");
                End(scout);
            }
        }

        // The extreme shroom rain is the Shroom Realm: its caps sprout around the climber, its berries fall, and it ends without
        // the rain's finale.
        [Fact]
        public void ShroomRealmPlantsItsCapsAroundTheClimber()
        {
            Character scout = Climber(Beach);
            try
            {
                Assert.Equal(TfaWeatherResult.Started, TfaWeather.Start("testmod", "shroomrain", new TfaWeatherParams { Tier = Extreme, Warn = false }));
                FinalAscentRealmShroom cap = null;
                Assert.True(Host.RunFramesUntil(() => (cap = Object.FindObjectOfType<FinalAscentRealmShroom>()) != null, 1200), "no realm cap sprouted");
                Assert.True(FinalAscentShroomKingdom.IsRealm(cap.Id));
                Assert.True(FinalAscentShroomKingdom.Live > 0);
                Assert.True(Host.RunFramesUntil(() => Object.FindObjectOfType<FinalAscentBerry>() != null, 600), "no shroom berry fell");
                TfaWeather.Stop("testmod");
                Assert.False(FinalAscentShroomFinale.SizeAhead, "the realm ended in the rain's finale");
            }
            finally
            {
                End(scout);
            }
        }

        // Jobs 49, 31: Poison Fog's end plants bomb shrooms, taken from the jungle's, around the climber on the beach, and
        // one bursts into its cloud, which gives its status, when the climber walks into it; its extreme form, Toxic
        // Sprouts, sprouts them beside the climber.
        [Fact]
        public void PoisonFogPlantsTheJunglesShroomsAroundTheClimber()
        {
            Character scout = Climber(Beach);
            try
            {
                Assert.Equal(TfaWeatherResult.Started, TfaWeather.Start("testmod", "poison", new TfaWeatherParams { Warn = false }));
                Host.RunFrames(30);
                TfaWeather.Stop("testmod");
                FinalAscentBombFuse fuse = null;
                // The nearest on the beach's level, where the climber walks.
                Assert.True(Host.RunFramesUntil(() => (fuse = Object.FindObjectsOfType<FinalAscentBombFuse>().Where(one => Mathf.Abs(one.transform.position.y - Beach.y) < 1f)
                    .OrderBy(one => Vector3.Distance(one.transform.position, Beach)).FirstOrDefault()) != null, 600), "no bomb shroom grew");
                AOE cloud = fuse.GetComponent<SpawnGameObject>().toSpawn.GetComponent<AOE>();
                float before = scout.refs.afflictions.GetCurrentStatus(cloud.statusType);
                Assert.True(Walking.WalkUntil(scout, () => fuse.transform.position, () => fuse.Spent && fuse.Wick.triggered, 3000), "the shroom walked into did not burst");
                Assert.True(scout.refs.afflictions.GetCurrentStatus(cloud.statusType) > before, "the cloud gave nothing");
                Assert.Equal(TfaWeatherResult.Started, TfaWeather.Start("testmod", "poison", new TfaWeatherParams { Tier = Extreme, Warn = false }));
                Assert.True(Host.RunFramesUntil(() => Object.FindObjectOfType<FinalAscentSproutMark>() != null, 1200), "no toxic sprout");
            }
            finally
            {
                End(scout);
            }
        }
    }
}
