using System.IO;
using System.Net.Http;
using System.IO.Compression;
using BepInEx;
using BepInEx.Bootstrap;
using System.Linq;
using HarmonyLib;
using Leaderboard;
using Newtonsoft.Json.Linq;
using Photon.Pun;
using Photon.Pun.StandIn;
using TMPro;
using TrueFinalAscent;
using UnityEngine;
using UnityEngine.StandIn;
using UnityEngine.UI;
using Xunit;

namespace FinalAscent.Tests
{
    [Collection("plugin")]
    public class OnlineJobTests
    {
        public OnlineJobTests(PluginFixture start)
        {
        }

        // Job 71: the main menu asks once; the answer goes into the selection file and is read back from it.
        [Fact]
        public void MainMenuAsksOnceAndTheAnswerIsKept()
        {
            bool? online = FinalAscentScoreboard.Online, joined = FinalAscentScoreboard.Joined;
            FinalAscentScoreboard.RestoreOnline("");
            FinalAscentScoreboard.Restore("");
            try
            {
                Host.LoadScene("Title");
                Host.RunFrames(1);
                var window = Object.FindObjectOfType<FinalAscentOnlineMenu>();
                Assert.True(window.isOpen);

                var boxes = Traverse.Create(Object.FindObjectOfType<FinalAscentOnlineWindow>());
                boxes.Field("_online").GetValue<Toggle>().isOn = true;
                boxes.Field("_board").GetValue<Toggle>().isOn = false;
                window.GetComponentsInChildren<Button>(true)
                    .Single(b => b.GetComponentInChildren<TextMeshProUGUI>()?.text == FinalAscentText.Get("online.save"))
                    .onClick.Invoke();
                Assert.False(window.isOpen);

                FinalAscentScoreboard.RestoreOnline("");
                FinalAscentSetupMemory.Load();
                Assert.True(FinalAscentScoreboard.Online);
                Assert.False(FinalAscentScoreboard.Joined);

                Host.LoadScene("Title");
                Host.RunFrames(1);
                Assert.False(window.isOpen);
            }
            finally
            {
                FinalAscentScoreboard.RestoreOnline(online == null ? "" : online.Value ? "1" : "0");
                FinalAscentScoreboard.Restore(joined == null ? "" : joined.Value ? "1" : "0");
            }
        }

        // Online and listed on a board of this process, with a session of that board: going offline for a frame
        // drops a session from an earlier board.
        private static RunningBoard Listed()
        {
            RunningBoard server = BoardServer.Start(0);
            Plugin.ScoreboardUrl.Value = server.Url;
            FinalAscentScoreboard.Decide(false, false);
            Host.RunFrames(1);
            FinalAscentScoreboard.Decide(true, true);
            Assert.True(Host.RunFramesUntil(() => FinalAscentAuth.Ready, 600, 5), "no board session");
            return server;
        }

        private static void Unlisted(RunningBoard server, string url, bool? online, bool? joined)
        {
            FinalAscentScoreboard.RestoreOnline(online == null ? "" : online.Value ? "1" : "0");
            FinalAscentScoreboard.Restore(joined == null ? "" : joined.Value ? "1" : "0");
            Plugin.ScoreboardUrl.Value = url;
            Host.RunFrames(1);
            server.Dispose();
        }

        // Job 81: entering the airport posts the owned and missing badges; the next visit with the same state posts
        // nothing.
        [Fact]
        public void AirportVisitPostsTheBadgesOnce()
        {
            bool? online = FinalAscentScoreboard.Online, joined = FinalAscentScoreboard.Joined;
            string url = Plugin.ScoreboardUrl.Value;
            RunningBoard server = Listed();
            try
            {
                Host.LoadScene("Airport");
                Assert.True(Host.RunFramesUntil(() => server.Store.badges.Count > 0, 600, 5), "no badge report");
                var row = server.Store.badges.Values.Single();
                Assert.Equal(FinalAscentBadges.All.Count(), row.owned.Count + row.missing.Count);
                Assert.Contains(FinalAscentBadges.All.First().Key, row.owned.Concat(row.missing));

                Host.LoadScene("Airport");
                Host.RunFramesUntil(() => false, 60, 5);
                Assert.Same(row, server.Store.badges.Values.Single());
            }
            finally
            {
                Unlisted(server, url, online, joined);
            }
        }

        // An Apocalypse run at Normal started at the airport's pass, with a climber on the island.
        private static Character ApocalypseRun()
        {
            PhotonHost.StartOffline("airport");
            Host.LoadScene("Airport");
            FinalAscentApocalypse.Choose(true);
            FinalAscentApoLevel.Chosen = ApoLevel.Normal;
            BoardingPass pass = Object.FindFirstObjectByType<BoardingPass>(FindObjectsInactive.Include);
            pass.Open();
            pass.StartGame();
            Assert.True(Host.RunFramesUntil(() => !LoadingScreenHandler.loading, 10));
            return Character.localCharacter;
        }

        // Where a climber reaches the peak: the mountain's progress point of the peak.
        private static Vector3 Peak => System.Array.Find(MountainProgressHandler.Instance.progressPoints, p => p.biome == Biome.BiomeType.Peak).transform.position;

        private static void LeaveRun(Character scout)
        {
            if (scout != null) Object.Destroy(scout.gameObject);
            FinalAscentApocalypse.Choose(false);
            Host.LoadScene("Airport");
            Host.RunFrames(2);
        }

        // Job 79: the end screen of an Apocalypse run posts the run's chronicle, after the settle time.
        [Fact]
        public void ApocalypseRunEndPostsItsChronicle()
        {
            bool? online = FinalAscentScoreboard.Online, joined = FinalAscentScoreboard.Joined;
            string url = Plugin.ScoreboardUrl.Value;
            RunningBoard server = Listed();
            Character scout = null;
            try
            {
                scout = ApocalypseRun();
                RunManager.Instance.EndGame();
                Assert.True(Host.RunFramesUntil(() => server.Store.apocalypse.Count > 0, 1200, 2), "no chronicle");
                Assert.Equal((int)ApoLevel.Normal, (int)server.Store.apocalypse[0].run["level"]);
            }
            finally
            {
                LeaveRun(scout);
                Unlisted(server, url, online, joined);
            }
        }

        // Job 42: the end of an Apocalypse run opens the end screen with the weather report beside its card; the
        // report's Save writes the card and the report as one picture.
        [Fact]
        public void RunEndShowsTheWeatherReportThatSavesItWithTheCard()
        {
            Character scout = null;
            try
            {
                scout = ApocalypseRun();
                RunManager.Instance.EndGame();
                CanvasGroup box = null;
                Assert.True(Host.RunFramesUntil(() => (box = GameObject.Find("FA_WeatherReport")?.GetComponent<CanvasGroup>()) != null && box.alpha > 0.95f, 600), "no report");
                string[] before = Directory.GetFiles(FinalAscentStore.Saved, "TFA_WeatherReport_*.png");
                box.GetComponentsInChildren<Button>().Single(b => b.name == "Save").onClick.Invoke();
                string png = null;
                Assert.True(Host.RunFramesUntil(() => (png = Directory.GetFiles(FinalAscentStore.Saved, "TFA_WeatherReport_*.png").Except(before).FirstOrDefault()) != null, 300));
                byte[] head = File.ReadAllBytes(png);
                // The PNG header's height: the card's, not one row.
                Assert.True((head[20] << 24 | head[21] << 16 | head[22] << 8 | head[23]) > 1);
            }
            finally
            {
                LeaveRun(scout);
            }
        }

        // Job 80: while the fire's page (the address of the Copy link) is open, the board counts a viewer: the host
        // reports each second, a ghost vote opens for the fire, and the vote cast on the page counts in the round.
        [Fact]
        public void WatchedSummitFireBeatsEachSecondAndItsPageVoteCounts()
        {
            bool? online = FinalAscentScoreboard.Online, joined = FinalAscentScoreboard.Joined;
            string url = Plugin.ScoreboardUrl.Value;
            float frame = Host.FrameDelta;
            RunningBoard server = Listed();
            // The board's clock, which ends an opening of the page after 30 s, follows the game's.
            var zero = System.DateTime.UtcNow.AddSeconds(-Time.unscaledTimeAsDouble);
            server.Clock = () => zero.AddSeconds(Time.unscaledTimeAsDouble);
            Character scout = null;
            try
            {
                PhotonHost.StartOnline("fire room");
                Host.LoadScene("Airport");
                FinalAscentApocalypse.Choose(true);
                BoardingPass pass = Object.FindFirstObjectByType<BoardingPass>(FindObjectsInactive.Include);
                pass.Open();
                pass.StartGame();
                Assert.True(Host.RunFramesUntil(() => !LoadingScreenHandler.loading, 10));
                scout = Character.localCharacter;
                FinalAscentSummitFire.Light();
                Assert.True(Host.RunFramesUntil(() => FinalAscentSummitFire.Current() != null, 600, 5), "the fire was not lit");
                using var viewer = new HttpClient();
                string page = FinalAscentSummitFire.Link(FinalAscentSummitFire.Current().Code);
                viewer.GetStringAsync(page).Wait();
                Assert.True(Host.RunFramesUntil(() => FinalAscentSummitFire.Viewers == 1, 900, 2), "no viewer");
                // The page stays open: it asks the board again now and then, as each opening counts for 30 s of the
                // board's clock.
                int frames = 0;
                bool Open(bool done)
                {
                    if (frames++ % 20 == 0) viewer.GetStringAsync(page).Wait();
                    return done;
                }
                FireRow fire = server.Store.fires.Values.Single();
                int beats = fire.beats;
                Assert.True(Host.RunFramesUntil(() => Open(fire.beats > beats), 900, 2), "no beat after the viewer came");
                beats = fire.beats;
                Host.RunFramesUntil(() => Open(false), 300, 5);
                Assert.InRange(fire.beats - beats, 4, 6);

                Host.FrameDelta = 1f;
                Assert.True(Host.RunFramesUntil(() => Open(FinalAscentGhostVote.Current != null), 400, 5), "no vote for the fire");
                Host.FrameDelta = 0.05f;
                FinalAscentGhostVote.Round round = FinalAscentGhostVote.Current;
                int column = System.Array.FindIndex(round.Weathers, k => !string.IsNullOrEmpty(k));
                Assert.True(Host.RunFramesUntil(() => Open((int?)(fire.beat["vote"] as JObject)?["id"] == round.Id), 100, 5), "the round is not on the board");
                viewer.PostAsync(page, new StringContent("{\"weather\": " + column + "}")).Wait();
                Assert.True(Host.RunFramesUntil(() => Open(FinalAscentSummitFire.TallyFor(round.Id)?.weather[column] == 1), 100, 5), "no tally");
                Host.FrameDelta = 1f;
                Assert.True(Host.RunFramesUntil(() => FinalAscentGhostVote.Current == null, 40, 5), "the round did not close");
                var tally = FinalAscentGhostVote.ReadTally().Single(one => one.Key == FinalAscentGhostVote.FireName).Value;
                Assert.Equal(1, tally["w." + round.Weathers[column]]);
            }
            finally
            {
                Host.FrameDelta = frame;
                FinalAscentSummitFire.Douse();
                if (scout != null) Object.Destroy(scout.gameObject);
                FinalAscentWeather.Stop();
                FinalAscentApocalypse.Choose(false);
                PhotonHost.StartOffline("airport");
                Host.LoadScene("Airport");
                Unlisted(server, url, online, joined);
            }
        }

        // Job 84: the end of an Apocalypse run unlocks nothing for a climber short of the summit or dead on it; a climber
        // alive at the goal unlocks the Apocalypse colour and its seal goes into the seal file.
        [Fact]
        public void ApocalypseWinAtTheGoalUnlocksItsColour()
        {
            var award = Traverse.Create(typeof(AscentTitle)).Field("Apocalypse");
            string seals = FinalAscentStore.State("TrueFinalAscent.Siegel.txt");
            string kept = File.Exists(seals) ? File.ReadAllText(seals) : null;
            Character scout = null;
            try
            {
                scout = ApocalypseRun();
                scout.RPCEndGame();
                Assert.False(AscentTitle.ApocalypseDone);

                scout.transform.position = Peak;
                scout.data.dead = true;
                scout.RPCEndGame();
                Assert.False(AscentTitle.ApocalypseDone);

                scout.data.dead = false;
                scout.RPCEndGame();
                Assert.True(AscentTitle.ApocalypseDone);
                Assert.Contains("apokalypse", File.ReadAllText(seals));
            }
            finally
            {
                award.Field("Confirmed").SetValue(false);
                award.Field("Text").SetValue(null);
                if (kept == null) File.Delete(seals); else File.WriteAllText(seals, kept);
                LeaveRun(scout);
            }
        }

        // The warning window the daily Start opens, its text and its buttons.
        private static Traverse Warning => Traverse.Create(typeof(FinalAscentModsWindow)).Field("_instance");

        private static void Answer(string caption) => Warning.Field("_window").GetValue<FinalAscentOnlineMenu>()
            .GetComponentsInChildren<Button>().Single(b => b.GetComponentInChildren<TMP_Text>()?.text == FinalAscentText.Get(caption)).onClick.Invoke();

        private static void DailyStart()
        {
            BoardingPass pass = Object.FindFirstObjectByType<BoardingPass>(FindObjectsInactive.Include);
            pass.Open();
            pass.ascentIndex = TrueFinalAscent.FinalAscent.AscentMarker;
            pass.StartGame();
            SetupWindowTests.Push("tab.daily");
            SetupWindowTests.Push("maps.play");
        }

        // Job 76: with the board's minimum above the plug-in's version the warning window the daily Start opens names
        // it; a plug-in outside the board's allowed list is named there too, and the window's Start begins the day
        // unranked.
        [Fact]
        public void DisallowedPluginAndOldVersionStartTheDayUnranked()
        {
            bool? online = FinalAscentScoreboard.Online, joined = FinalAscentScoreboard.Joined;
            string url = Plugin.ScoreboardUrl.Value, minimum = FinalAscentAllowList.MinVersion;
            RunningBoard server = Listed();
            var fake = new PluginInfo { Metadata = new BepInPlugin("test.unlisted.tool", "Unlisted Tool", "1.2.3") };
            Chainloader.PluginInfos[fake.Metadata.GUID] = fake;
            try
            {
                PhotonHost.Leave();
                Host.RunFrames(1);
                PhotonHost.StartOffline("airport");
                server.Settings.minVersion = "9.9.9";
                Host.LoadScene("Airport");
                Assert.True(Host.RunFramesUntil(() => FinalAscentAllowList.Outdated, 600, 5), "no minimum version");
                DailyStart();
                Assert.Contains("9.9.9", Warning.Field("_body").GetValue<TMP_Text>().text);
                Answer("button.cancel");

                server.Settings.minVersion = "3.0.4";
                Host.LoadScene("Airport");
                Assert.True(Host.RunFramesUntil(() => !FinalAscentAllowList.Outdated && FinalAscentAllowList.Issues().Count > 0, 600, 5));
                DailyStart();
                Assert.Contains("Unlisted Tool 1.2.3", Warning.Field("_body").GetValue<TMP_Text>().text);
                Answer("daily.mods.start");
                Assert.True(FinalAscentDaily.Running);
                Assert.True(FinalAscentAllowList.Unranked);
            }
            finally
            {
                SetupWindowTests.Back();
                PhotonNetwork.CurrentRoom.SetCustomProperties(new ExitGames.Client.Photon.Hashtable { { "FAdur", null } });
                Traverse.Create(typeof(FinalAscentAllowList)).Field("_minVersion").SetValue(minimum);
                Chainloader.PluginInfos.Remove(fake.Metadata.GUID);
                PhotonHost.Leave();
                Host.RunFrames(1);
                PhotonHost.StartOffline("airport");
                Unlisted(server, url, online, joined);
            }
        }

        // Job 77: a ranked daily run, from the Daily tab's Start to the end screen, posts its trace with the loaded
        // plug-ins and the patch list; a method whose checksum differs from the board's print of the same plug-in
        // and version goes up as text, and the item library's print goes up too.
        [Fact]
        public void RankedDailyRunPostsItsTrace()
        {
            bool? online = FinalAscentScoreboard.Online, joined = FinalAscentScoreboard.Joined;
            string url = Plugin.ScoreboardUrl.Value;
            RunningBoard server = Listed();
            Character scout = null;
            try
            {
                // The board's print of an earlier build of this plug-in, one method's checksum apart.
                var own = FinalAscentScoreboard.PluginFiles().Single(file => file.Value.Guid == Plugin.Instance.Info.Metadata.GUID);
                string[] methods = Unzip(FinalAscentModPrints.Of(typeof(Plugin).Assembly, out _));
                methods[0] = methods[0].Split('\t')[0] + "\t0";
                server.Store.prints["earlier"] = JObject.FromObject(new { sha = "earlier", guid = own.Value.Guid, version = own.Value.Version, data = Zip(methods) });
                PhotonHost.StartOffline("airport");
                Host.LoadScene("Airport");
                // A frame in the airport's room first, as a player spends before the Start: the run's first frame in
                // a room it has not seen would clear the run it starts.
                Host.RunFrames(1);
                DailyStart();
                Assert.True(Host.RunFramesUntil(() => !FinalAscentBuilder.Building && !LoadingScreenHandler.loading, 900));
                scout = Character.localCharacter;
                GUIManager.instance.SetHeroTitle("Shore", null);
                Assert.True(Host.RunFramesUntil(() => FinalAscentDailyRun.Ticket.Length > 0, 1200, 5), "no run ticket");
                Host.RunFramesUntil(() => false, 60, 20);
                scout.transform.position = Peak;
                scout.RPCEndGame();
                RunManager.Instance.EndGame();
                Assert.True(Host.RunFramesUntil(() => server.Store.traces.Count > 0, 600, 5), "no trace");
                var trace = server.Store.traces.Values.Single();
                Assert.Contains(FinalAscentScoreboard.PluginDetails().First(), trace["plugins"].Values<string>());
                Assert.NotNull(trace["patches"]);
                Assert.True(Host.RunFramesUntil(() => server.Store.printTexts.ContainsKey(own.Key + " " + methods[0].Split('\t')[0]), 600, 5), "no method text");
                string library = FinalAscentScoreboard.PluginFiles().Single(file => file.Value.Guid == "com.github.PEAKModding.PEAKLib.Items").Key;
                Assert.True(Host.RunFramesUntil(() => server.Store.prints.ContainsKey(library), 600, 5), "no print of the item library");
            }
            finally
            {
                if (scout != null) Object.Destroy(scout.gameObject);
                FinalAscentDaily.Publish(false);
                SetupWindowTests.Back();
                Unlisted(server, url, online, joined);
            }
        }

        private static string[] Unzip(string data) =>
            new StreamReader(new GZipStream(new MemoryStream(System.Convert.FromBase64String(data)), CompressionMode.Decompress)).ReadToEnd().Split('\n');

        private static string Zip(string[] lines)
        {
            var store = new MemoryStream();
            using (var gzip = new GZipStream(store, CompressionMode.Compress, true))
            {
                gzip.Write(System.Text.Encoding.UTF8.GetBytes(string.Join("\n", lines)));
            }
            return System.Convert.ToBase64String(store.ToArray());
        }

        // Job 78: a climber's death on the vanilla island goes up with the island's index in the game's level list.
        [Fact]
        public void VanillaDeathIsPostedWithItsLevel()
        {
            bool? online = FinalAscentScoreboard.Online, joined = FinalAscentScoreboard.Joined;
            string url = Plugin.ScoreboardUrl.Value;
            RunningBoard server = Listed();
            Character scout = null;
            try
            {
                PhotonHost.StartOffline("airport");
                Host.LoadScene("Airport");
                Object.FindFirstObjectByType<AirportCheckInKiosk>().StartGame(0);
                Assert.True(Host.RunFramesUntil(() => !LoadingScreenHandler.loading, 60));
                scout = Character.localCharacter;
                scout.RPCA_Die(scout.Center);
                Assert.True(Host.RunFramesUntil(() => server.Store.deaths.ContainsKey("vanilla"), 600, 5), "no vanilla death");
                Assert.Equal(0, (int)server.Store.deaths["vanilla"].Single()["levelIndex"]);
            }
            finally
            {
                if (scout != null) Object.Destroy(scout.gameObject);
                Host.LoadScene("Airport");
                Unlisted(server, url, online, joined);
            }
        }
    }
}
