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
    // Jobs the mod starts from the engine's contact messages: bodies fall, land and touch in the stand-in's
    // physics step, with a climber on the island's Alpine ground beside its ice boulder.
    [Collection("plugin")]
    public class ContactJobTests
    {
        // The Alpine segment's foot: its ground's level, and the 2 m boulder standing on it.
        internal static readonly Vector3 Alpine = new Vector3(0f, 565f, 523.5f);

        public ContactJobTests(PluginFixture start)
        {
        }

        internal static Character Climber()
        {
            PhotonHost.StartOffline("contact");
            Host.LoadScene("WilIsland");
            Character scout = Character.localCharacter;
            scout.transform.position = Alpine + new Vector3(0f, 0f, -5f);
            Host.RunFrames(3);
            return scout;
        }

        internal static void End(params Object[] made)
        {
            TfaWeather.Stop("testmod");
            FinalAscentBallMode.Clear("test over");
            Host.RunFrames(2);
            Array.ForEach(made, one => Object.Destroy(one));
            Host.LoadScene("Airport");
        }

        // Job 53: Cactus Rain's balls land on the ground and lie there; once the rain is over the ball phase follows.
        [Fact]
        public void CactusRainBallsLandAndTheBallPhaseFollows()
        {
            Character scout = Climber();
            try
            {
                Assert.Equal(TfaWeatherResult.Started, TfaWeather.Start("testmod", "cactusrain", new TfaWeatherParams { Warn = false }));
                Assert.True(Host.RunFramesUntil(() => FinalAscentRainBall.All.Exists(ball => ball.Lies(0.25f) && ball.transform.position.y < Alpine.y + 1f), 1200), "no ball landed");
                TfaWeather.Stop("testmod");
                Assert.True(Host.RunFramesUntil(() => FinalAscentBallMode.Current == FinalAscentBallMode.Stage.Balls, 600), "no ball phase followed");
            }
            finally
            {
                End(scout.gameObject);
            }
        }

        // Job 50: a climber walking into a lit wisp gets its gift (stamina, injury, drowsiness or heat by its kind).
        [Fact]
        public void ClimberWalkingIntoAWispGetsItsGift()
        {
            Character scout = Climber();
            Func<byte, float> gift = kind => kind switch
            {
                FinalAscentWispGift.Yellow => scout.data.extraStamina,
                FinalAscentWispGift.Red => scout.refs.afflictions.GetCurrentStatus(Kind.Injury),
                FinalAscentWispGift.Pink => scout.refs.afflictions.GetCurrentStatus(Kind.Drowsy),
                FinalAscentWispGift.Fire => scout.refs.afflictions.GetCurrentStatus(Kind.Hot),
                _ => float.NaN,
            };
            try
            {
                UnityEngine.Random.InitState(50);
                Assert.Equal(TfaWeatherResult.Started, TfaWeather.Start("testmod", "wisps", new TfaWeatherParams { Warn = false }));
                FinalAscentWisp wisp = null;
                Assert.True(Host.RunFramesUntil(() => (wisp = Array.Find(Object.FindObjectsOfType<FinalAscentWisp>(), one => !float.IsNaN(gift(one.Kind)))) != null, 2000), "no wisp was lit");
                float before = gift(wisp.Kind);
                Assert.True(Walking.WalkUntil(scout, () => wisp.transform.position, () => gift(wisp.Kind) > before, 3000), "the wisp gave nothing");
            }
            finally
            {
                End(scout.gameObject);
            }
        }

        // Job 55: under Deep Freeze an item frozen on the rock, thrown down hard onto it, shatters.
        [Fact]
        public void DeepFreezeItemThrownOntoRockShatters()
        {
            Character scout = Climber();
            GameObject food = PhotonNetwork.InstantiateItemRoom("Airplane Food", Alpine + Vector3.up * 4f, Quaternion.identity);
            try
            {
                Assert.Equal(TfaWeatherResult.Started, TfaWeather.Start("testmod", "shockfrost", new TfaWeatherParams { Tier = 3, Warn = false, Seconds = 60f }));
                Assert.True(Host.RunFramesUntil(() => food.GetComponent<FinalAscentFrozenItem>() != null, 1200), "the item never froze");
                Assert.Equal(Alpine.y + 2.2f, food.transform.position.y, 2);
                food.transform.position = Alpine + Vector3.up * 6f;
                food.GetComponent<Rigidbody>().linearVelocity = Vector3.down * 15f;
                Assert.True(Host.RunFramesUntil(() => food == null, 30), "the frozen item did not shatter");
            }
            finally
            {
                End(scout.gameObject, food);
            }
        }
    }
}
