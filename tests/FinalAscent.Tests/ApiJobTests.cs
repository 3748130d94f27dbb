using System.Collections;
using System.Collections.Generic;
using System.IO;
using BepInEx;
using Hashtable = ExitGames.Client.Photon.Hashtable;
using Photon.Pun;
using Photon.Pun.StandIn;
using TrueFinalAscent;
using TrueFinalAscent.Api;
using UnityEngine.StandIn;
using Xunit;

namespace FinalAscent.Tests
{
    [Collection("plugin")]
    public class ApiJobTests
    {
        private readonly PluginFixture _start;

        public ApiJobTests(PluginFixture start) => _start = start;

        private static TfaBiome Biome(string id) => new TfaBiome
        {
            Id = id,
            Version = "1.0",
            Build = slot => Empty(),
            Replaces = new[] { "Alpine" },
            Names = new Dictionary<string, string> { { "en", "Test Peaks" } },
        };

        private static IEnumerator Empty()
        {
            yield break;
        }

        private static string Log() => File.ReadAllText(Path.Combine(Paths.BepInExRootPath, "LogOutput.log"));

        // Job 91: a good biome registers and is offered for its stage; an empty id or a duplicate is refused with why.
        [Fact]
        public void ModBiomeRegistersOnceAndBadOnesAreRefused()
        {
            Assert.True(TfaBiomes.Register(Biome("testpeaks")));
            Assert.Contains(FinalAscentModBiomes.For("Alpine"), b => b.Id == "testpeaks");
            Assert.DoesNotContain(FinalAscentModBiomes.For("Mesa"), b => b.Id == "testpeaks");

            Assert.False(TfaBiomes.Register(Biome("testpeaks")));
            Assert.Contains("'testpeaks' rejected: Id is already registered.", Log());
            Assert.False(TfaBiomes.Register(Biome("")));
            Assert.Contains("rejected: Id must be 2-24 lowercase letters or digits.", Log());
        }

        // Job 95: the run query follows the room's key; the local player's properties carry the version.
        [Fact]
        public void RunQueryFollowsTheRoomAndThePlayerCarriesTheVersion()
        {
            PhotonHost.StartOffline("airport");
            Host.LoadScene("Airport");
            Host.RunFrames(3);
            Assert.Equal("3.0.4", FinalAscentVersions.VersionOf(PhotonNetwork.LocalPlayer));

            // As a player new to the room: no normal start of this client's lies in it.
            FinalAscentRoom.ForgetLocal();
            try
            {
                PhotonNetwork.CurrentRoom.SetCustomProperties(new Hashtable { { "FA", true } });
                Assert.True(TfaBiomes.IsFinalAscentRun);
            }
            finally
            {
                PhotonNetwork.CurrentRoom.SetCustomProperties(new Hashtable { { "FA", null } });
            }
            Assert.False(TfaBiomes.IsFinalAscentRun);
        }

        // Job 89: the Diagnose setting turns the detail log on.
        [Fact]
        public void DiagnoseSettingTurnsTheDetailLogOn()
        {
            var diagnose = _start.Plugin.Config.Bind("Final Ascent", "Diagnose", false);
            Plugin.Detail("detail line one");
            Assert.False(Plugin.Diagnosing);
            try
            {
                diagnose.Value = true;
                Assert.True(Plugin.Diagnosing);
                Plugin.Detail("detail line two");
            }
            finally
            {
                diagnose.Value = false;
            }
            Assert.DoesNotContain("detail line one", Log());
            Assert.Contains("detail line two", Log());
        }

        // Job 89: in diagnose mode the host's build writes its island package as the island dump, and the build's
        // start tells whether one lies ready.
        [Fact]
        public void DiagnoseBuildWritesTheIslandDump()
        {
            var diagnose = _start.Plugin.Config.Bind("Final Ascent", "Diagnose", false);
            string dump = FinalAscentStore.Note(FinalAscentBaked.FileName);
            File.Delete(dump);
            PhotonHost.StartOffline("diagnose");
            try
            {
                diagnose.Value = true;
                Host.LoadScene("Airport");
                PhotonView kiosk = UnityEngine.Object.FindFirstObjectByType<AirportCheckInKiosk>().photonView;
                kiosk.RPC("RPC_FinalAscentSetup", RpcTarget.All, 1889, "");
                kiosk.RPC("BeginIslandLoadRPC", RpcTarget.All, "WilIsland", TrueFinalAscent.FinalAscent.AscentMarker, new byte[0]);
                Assert.True(Host.RunFramesUntil(() => !LoadingScreenHandler.loading, 600));
                Assert.Contains("Keine gebackene Insel vorhanden", Log());
                Assert.True(File.Exists(dump), "no island dump");
            }
            finally
            {
                diagnose.Value = false;
                Host.RunFramesUntil(() => !FinalAscentBuilder.Building, 600);
                File.Delete(dump);
                Host.LoadScene("Title");
                Host.RunFrames(2);
            }
        }

        // Job 96: the Leveling mod's award guard is let through only in a Final Ascent run on the island.
        [Fact]
        public void LevelingAwardPassesOnlyInAFinalAscentRun()
        {
            Host.LoadScene("WilIsland");
            Leveling.LevelingAPI.AddExperience(10f, true, false);
            Assert.False(Leveling.LevelingAPI.LastAllowed);
            try
            {
                TrueFinalAscent.FinalAscent.Active = true;
                Leveling.LevelingAPI.AddExperience(10f, true, false);
                Assert.True(Leveling.LevelingAPI.LastAllowed);
            }
            finally
            {
                TrueFinalAscent.FinalAscent.Active = false;
            }
        }
    }
}

namespace Leveling
{
    /// <summary>The test's host of the other mod's API, found by its full name as the mod looks for it.</summary>
    public static class LevelingAPI
    {
        public static bool LastAllowed;

        public static void AddExperience(float amount, bool applyAscentMultiplier = true, bool allowAwardInAirport = false)
        {
            LastAllowed = allowAwardInAirport;
        }
    }
}
