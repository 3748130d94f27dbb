using System.IO;
using System.Linq;
using HarmonyLib;
using Photon.Pun.StandIn;
using TrueFinalAscent;
using UnityEngine;
using UnityEngine.SceneManagement;
using UnityEngine.StandIn;
using UnityEngine.UI;
using Xunit;
using Zorro.Core;

namespace FinalAscent.Tests
{
    [Collection("plugin")]
    public class IslandStartTests
    {
        private readonly PluginFixture start;

        public IslandStartTests(PluginFixture start)
        {
            this.start = start;
        }

        // The pass's Start on a custom run: the kiosk's start (the mod's prefix and finalizer) keeps the custom-run
        // flag up because the kiosk's load opened the loading screen; the island loads with its objects and the
        // load runs InitializeMap on the island's map.
        [Fact]
        public void PassStartLoadsTheIslandThroughTheKiosk()
        {
            PhotonHost.StartOffline("start");
            Host.LoadScene("Airport");
            BoardingPass pass = Object.FindFirstObjectByType<BoardingPass>(FindObjectsInactive.Include);
            pass.Open();
            pass.ascentIndex = 3;
            FinalAscentCustomRun.Pending = true;
            try
            {
                pass.StartGame();
                FinalAscentCustomRun.Pending = false;
                Assert.True(RunSettings.IsCustomRun);

                Assert.True(Host.RunFramesUntil(() => !LoadingScreenHandler.loading, 10));
                Assert.Equal("WilIsland", SceneManager.GetActiveScene().name);
                Assert.Equal(3, Ascents.currentAscent);
                MapHandler map = Singleton<MapHandler>.Instance;
                Assert.Equal(6, map.segments.Length);
                Assert.Contains(Biome.BiomeType.Peak, map.biomes);
                Assert.NotNull(Object.FindFirstObjectByType<LevelGeneration>());
                Assert.NotNull(Singleton<OrbFogHandler>.Instance);
                Assert.NotNull(GUIManager.instance.bar);
            }
            finally
            {
                FinalAscentCustomRun.Pending = false;
                RunSettings.IsCustomRun = false;
                Ascents.currentAscent = 0;
                Host.LoadScene("Airport");
            }
        }

        // An Ascent 1 run started at the pass: its climber, let go 24 u over the beach, falls over 1.5 s and is hurt as he
        // lands by the fall's share past 1.5 s (of 1.5 s more), twice over (the Ascent's fall factor).
        [Fact]
        public void AscentRunsClimberFallingOntoTheBeachIsHurtByTheAscentsFallFactor()
        {
            PhotonHost.StartOffline("start");
            Host.LoadScene("Airport");
            BoardingPass pass = Object.FindFirstObjectByType<BoardingPass>(FindObjectsInactive.Include);
            pass.Open();
            pass.ascentIndex = 1;
            pass.StartGame();
            try
            {
                Assert.True(Host.RunFramesUntil(() => !LoadingScreenHandler.loading, 10));
                Character scout = Character.localCharacter;
                scout.transform.position += Vector3.up * 24f;
                Assert.True(Host.RunFramesUntil(() => !scout.data.isGrounded, 10));
                float fell = 0f;
                Assert.True(Host.RunFramesUntil(() => { if (!scout.data.isGrounded) fell = scout.data.sinceGrounded; return scout.data.isGrounded; }, 600), "he never landed");
                Host.RunFrames(1);
                // He falls 1.9 s: 0.27 of a full fall's hurt, 0.53 at Ascent 1.
                Assert.Equal(1.9f, fell, 2);
                Assert.Equal(2f * (fell - 1.5f) / 1.5f, scout.refs.afflictions.GetCurrentStatus(CharacterAfflictions.STATUSTYPE.Injury), 3);
            }
            finally
            {
                Ascents.currentAscent = 0;
                Host.LoadScene("Airport");
            }
        }

        // Job 18: a run saved on the island is offered on the title screen; its Continue hosts the run's room with the
        // mod's saved values and loads the saved ascent onto the island through the loading screen.
        [Fact]
        public void ContinueOnTheTitleLoadsTheSavedRunOntoTheIsland()
        {
            PhotonHost.StartOffline("start");
            Host.LoadScene("Airport");
            BoardingPass pass = Object.FindFirstObjectByType<BoardingPass>(FindObjectsInactive.Include);
            pass.Open();
            pass.ascentIndex = 2;
            pass.StartGame();
            try
            {
                Assert.True(Host.RunFramesUntil(() => !LoadingScreenHandler.loading, 10));
                Host.RunFrames(1);
                Peak.Quicksave.SaveNow();
                PhotonHost.Leave();
                Ascents.currentAscent = 0;
                Host.LoadScene("Title");
                Host.RunFrames(1);
                Button resume = Traverse.Create(Object.FindFirstObjectByType<MainMenuMainPage>()).Field("m_continueButton").GetValue<Button>();
                Assert.True(resume.gameObject.activeSelf);
                resume.onClick.Invoke();

                Assert.True(Host.RunFramesUntil(() => !LoadingScreenHandler.loading, 10));
                Assert.Equal("WilIsland", SceneManager.GetActiveScene().name);
                Assert.Equal(2, Ascents.currentAscent);
                Assert.True(FinalAscentContinue.RoomRestored);
            }
            finally
            {
                Peak.Quicksave.DestroySaveData();
                FinalAscentContinue.Disarm();
                PhotonHost.Leave();
                PhotonHost.StartOffline("airport");
                Host.LoadScene("Airport");
            }
        }

        // Job 18: a mod run saved at the first segment's last fire continues onto the saved segment and stage: the
        // build's stashed jump is replayed once the mountain stands.
        [Fact]
        public void ContinueLandsOnTheSavedSegmentAndStage()
        {
            try
            {
                PhotonHost.StartOffline("start");
                Host.LoadScene("Airport");
                BoardingPass pass = Object.FindFirstObjectByType<BoardingPass>(FindObjectsInactive.Include);
                pass.Open();
                pass.ascentIndex = TrueFinalAscent.FinalAscent.AscentMarker + 1;
                AccessTools.Method(typeof(BoardingPass), "UpdateAscent").Invoke(pass, null);
                pass.StartGame();
                GUIUtility.systemCopyBuffer = "S,A,M,K";
                SetupWindowTests.Push("chain.paste");
                SetupWindowTests.Push("button.start");
                Assert.True(Host.RunFramesUntil(() => !FinalAscentBuilder.Building && !LoadingScreenHandler.loading, 3000));
                FinalAscentStage last = FinalAscentSegments.AllStages().First(s => s.Next == null && s.Campfire != null);
                last.Campfire.GetComponentInChildren<Campfire>(true).Light_Rpc(true, 0f);
                int stage = FinalAscentSegments.KeyOf(FinalAscentSegments.CurrentStage);
                Peak.Quicksave.SaveNow();
                PhotonHost.Leave();
                Host.LoadScene("Title");
                Host.RunFrames(1);
                Traverse.Create(Object.FindFirstObjectByType<MainMenuMainPage>()).Field("m_continueButton").GetValue<Button>().onClick.Invoke();

                Assert.True(Host.RunFramesUntil(() => !FinalAscentBuilder.Building && !LoadingScreenHandler.loading, 3000));
                Assert.Equal(last.SegmentIndex + 1, (int)MapHandler.CurrentSegmentNumber);
                Assert.Equal(stage, FinalAscentSegments.KeyOf(FinalAscentSegments.CurrentStage));
            }
            finally
            {
                Peak.Quicksave.DestroySaveData();
                FinalAscentContinue.Disarm();
                PhotonHost.Leave();
                PhotonHost.StartOffline("airport");
                Host.LoadScene("Airport");
            }
        }

        // A config file from the early builds: "Light Path = Compute" becomes "Lighting = GPU Fallback" and the old
        // key leaves the file.
        [Fact]
        public void OldLightPathIsCarriedOverToLighting()
        {
            File.AppendAllText(start.ConfigFile, "\n[Final Ascent]\nLight Path = Compute\n");
            start.Plugin.Config.Reload();
            try
            {
                AccessTools.Method(typeof(Plugin), "MigrateLightPath").Invoke(start.Plugin, null);
                Assert.Equal("GPU Fallback", Plugin.Lighting.Value);
                Assert.DoesNotContain("Light Path", File.ReadAllText(start.ConfigFile));
            }
            finally
            {
                Plugin.Lighting.Value = Plugin.LightNone;
            }
        }
    }
}
