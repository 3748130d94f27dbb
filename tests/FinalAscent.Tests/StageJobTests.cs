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

        // Job 20: while the only living climber (100 % of the party) stands in a rest area, the mushroom zombies die, a
        // mob leaves him alone, the HUD shows the rest plate and the fog's wait and the weather clock stand. The rest
        // area is the one the build lays in a Gloom at four times its size, on the swamp floor the grow step stretched
        // under it.
        [Fact]
        public void RestAreaPausesFogAndWeatherWhileTheClimbersStandInIt()
        {
            GameObject zombie = null;
            Mob mob = null;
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
                // A mob of the island's own, not summoned, leaves the spared climber alone.
                mob = new GameObject("Mob").AddComponent<Mob>();
                mob.forcedCharacterTarget = scout;
                Host.RunFrames(5);
                Assert.False(HarmonyLib.Traverse.Create(mob).Field<bool>("attacking").Value, "a mob attacks the spared climber");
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
                if (mob != null) Object.Destroy(mob.gameObject);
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

        // Jobs 23, 84: on a Final Ascent run a climber let go at the summit's height (2136 u, 3417 m) is recorded as he
        // falls past it, in units above the old island's top (1200), and the end screen's chart draws that reading.
        [Fact]
        public void HeightRecordAboveTheOldTopCountsOnAFinalAscentRun()
        {
            try
            {
                Build(1801);
                Character scout = Character.localCharacter;
                List<EndScreen.TimelineInfo> timeline = scout.refs.stats.timelineInfo;
                int count = timeline.Count;
                float hip = 0f;
                scout.transform.position += Vector3.up * (FinalAscentHeights.Summit - scout.HipPos().y);
                Assert.True(Host.RunFramesUntil(() => { hip = scout.HipPos().y; return timeline.Count > count; }, 400), "no height recorded");
                Assert.Equal(Mathf.RoundToInt(hip), timeline.Last().height);
                Assert.True(hip > 1200f, "he fell below the old top: " + hip);
                Assert.Equal(3417, CharacterStats.UnitsToMeters(FinalAscentHeights.Summit));

                RunManager.Instance.EndGame();
                Assert.True(Host.RunFramesUntil(() => EndScreen.instance.pipsDrawn == timeline.Count, 120), "the chart left out a reading");
            }
            finally
            {
                End();
            }
        }
    }
}
