using System.Collections.Generic;
using System.Linq;
using Photon.Pun;
using Photon.Pun.StandIn;
using TrueFinalAscent;
using UnityEngine;
using UnityEngine.StandIn;
using Xunit;
using Zorro.Core;

namespace FinalAscent.Tests
{
    [Collection("plugin")]
    public class StageJobTests
    {
        public StageJobTests(PluginFixture start)
        {
        }

        // The host's start through the kiosk, until the mountain stands.
        private static List<FinalAscentStage> Build(int seed, string picks = "") => MountainBuildTests.Build(seed, picks);

        private static void End()
        {
            Host.RunFramesUntil(() => !FinalAscentBuilder.Building, 600);
            Host.LoadScene("Title");
        }

        // Job 20: lighting the fire of a stage that has a next one in its segment brings that next stage up.
        [Fact]
        public void LitStageFireMovesTheRunToTheNextStage()
        {
            try
            {
                FinalAscentStage stage = Build(2001).First(s => s.Next != null && s.Campfire != null);
                Campfire fire = stage.Campfire.GetComponentInChildren<Campfire>(true);
                fire.Light_Rpc(true, 0f);
                Assert.True(Host.RunFramesUntil(() => FinalAscentRoom.Stage == FinalAscentSegments.KeyOf(stage.Next), 600), "the next stage did not come up");
                Assert.True(stage.Next.Root.activeInHierarchy);
            }
            finally
            {
                End();
            }
        }

        // Job 20: in a chain run, lighting the last fire of a segment's stages moves the map on to the next segment,
        // whose stage the run climbs then.
        [Fact]
        public void LitLastFireOfASegmentMovesTheMapOn()
        {
            try
            {
                List<FinalAscentStage> stages = Build(2003, "ch=S,A,M,K|cz=never");
                FinalAscentStage last = stages.First(s => s.Next == null && s.Campfire != null);
                Campfire fire = last.Campfire.GetComponentInChildren<Campfire>(true);
                fire.Light_Rpc(true, 0f);
                Assert.Equal(last.SegmentIndex + 1, (int)MapHandler.CurrentSegmentNumber);
                Assert.Equal(last.SegmentIndex + 1, FinalAscentSegments.CurrentStage.SegmentIndex);
            }
            finally
            {
                End();
            }
        }

        // Job 20: while the only living climber (100 % of the party) stands in a rest area, the mushroom zombies die, the
        // HUD shows the rest plate and the fog's wait and the weather clock stand. The rest area is the one the build
        // lays in a Gloom at four times its size, on the swamp floor the grow step stretched under it.
        [Fact]
        public void RestAreaPausesFogAndWeatherWhileTheClimbersStandInIt()
        {
            GameObject zombie = null;
            try
            {
                Build(2002, "ch=S,G*400|cz=never");
                Transform rest = FinalAscentChain.Instances[1].Root.transform.Find("Swamp_Segment/" + FinalAscentGrow.RestHolderName);
                Character scout = Character.localCharacter;
                // The run lets its climber go where it starts; then he is let go inside the area, off its island, over
                // the swamp floor.
                Host.RunFrames(120);
                scout.transform.position = rest.position + new Vector3(20f, 1f, 0f);
                zombie = PhotonNetwork.Instantiate("MushroomZombie", rest.position + new Vector3(-30f, 1f, 0f), Quaternion.identity);
                OrbFogHandler fog = Singleton<OrbFogHandler>.Instance;
                Assert.True(Host.RunFramesUntil(() => FinalAscentRestPause.Paused, 300), "the rest pause did not come on: " + scout.Center);
                Host.RunFrames(120);
                Assert.True(scout.data.isGrounded && FinalAscentRestPause.Paused, "he does not stand in the rest area: " + scout.Center);
                Assert.Equal(MushroomZombie.State.Dead, zombie.GetComponent<MushroomZombie>().currentState);
                Assert.True(Host.RunFramesUntil(() => GameObject.Find("TellaVel_RestPlate") != null, 60), "no rest plate on the HUD");
                float waited = fog.currentWaitTime;
                double clock = FinalAscentWeatherCycle.Now();
                // Thirty frames over a good tenth of a second of the room's clock.
                Host.RunFramesUntil(() => false, 30, 5);
                Assert.Equal(waited, fog.currentWaitTime);
                Assert.Equal(clock, FinalAscentWeatherCycle.Now());
            }
            finally
            {
                if (zombie != null) Object.Destroy(zombie);
                End();
            }
        }

        // Job 23: on a Final Ascent run a climber left off the map falls, and after 20 s of free fall the void fall hurts him.
        [Fact]
        public void ClimberFallingOffTheMapIsHurtByTheVoidFall()
        {
            try
            {
                Build(2004, "ch=S,A|cz=never");
                Character scout = Character.localCharacter;
                scout.transform.position = new Vector3(6000f, 2000f, 6000f);
                Assert.True(Host.RunFramesUntil(() => scout.refs.afflictions.GetCurrentStatus(CharacterAfflictions.STATUSTYPE.Injury) > 0f, 1800), "no void fall: " + scout.Center);
                Assert.True(scout.Center.y < 1880f, "he did not fall: " + scout.Center);
            }
            finally
            {
                End();
            }
        }

        // Job 23: on a Final Ascent run a height above the old island's top (1200) is recorded as climbed.
        [Fact]
        public void HeightRecordAboveTheOldTopCountsOnAFinalAscentRun()
        {
            PhotonHost.StartOffline("heights");
            Host.LoadScene("WilIsland");
            GameObject body = Character.localCharacter.gameObject;
            CharacterStats stats = body.GetComponent<CharacterStats>();
            TrueFinalAscent.FinalAscent.Active = true;
            try
            {
                stats.Record(true, 1400f);
                Assert.Equal(1400, stats.timelineInfo.Last().height);
            }
            finally
            {
                TrueFinalAscent.FinalAscent.Active = false;
                Object.Destroy(body);
                Host.LoadScene("Title");
            }
        }
    }
}
