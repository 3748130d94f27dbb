/*
 * Calls the private CharacterMovement.TryJetpack by reflection before, during and after a flood
 * raised to level 40 through TfaWeather. The jetpack fires on dry ground at the origin, is refused
 * once FinalAscentFlood.Covers the climber's centre, and fires again three frames after the
 * climber is moved high above the water.
 */
using HarmonyLib;
using Photon.Pun.StandIn;
using TrueFinalAscent;
using TrueFinalAscent.Api;
using UnityEngine;
using UnityEngine.StandIn;
using Xunit;

namespace FinalAscent.Tests
{
    [Collection("plugin")]
    public class FloodTests
    {
        public FloodTests(PluginFixture start)
        {
        }

        // The jetpack does not fire while the flood covers the local climber (CharacterMovement.TryJetpack's prefix).
        [Fact]
        public void JetpackIsBlockedUnderTheFloodAndFreeAboveIt()
        {
            PhotonHost.StartOffline("airport");
            Host.LoadScene("Airport");
            GameObject body = Character.localCharacter.gameObject;
            Character scout = body.GetComponent<Character>();
            body.transform.position = new Vector3(0f, 0f, 0f);
            var tryJetpack = AccessTools.Method(typeof(CharacterMovement), "TryJetpack");
            // The baseline before the flood shows the later refusal comes from the water.
            Assert.True((bool)tryJetpack.Invoke(scout.refs.movement, null));

            Assert.Equal(TfaWeatherResult.Started, TfaWeather.Start("testmod", "flood", new TfaWeatherParams { Level = 40f }));
            try
            {
                Assert.True(Host.RunFramesUntil(() => FinalAscentFlood.Covers(scout.Center), 4000), "the water never covered the climber");
                Assert.False((bool)tryJetpack.Invoke(scout.refs.movement, null));

                // 300 units up, above water at level 40.
                body.transform.position = new Vector3(0f, 300f, 0f);
                Host.RunFrames(3);
                Assert.True((bool)tryJetpack.Invoke(scout.refs.movement, null));
            }
            finally
            {
                // Stopped with the same caller id, then two frames so the water is gone before the
                // body is destroyed.
                TfaWeather.Stop("testmod");
                Host.RunFrames(2);
                Object.Destroy(body);
            }
        }
    }
}
