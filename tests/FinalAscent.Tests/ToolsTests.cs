/*
 * Covers the pause-menu tools and the developer test menu. OpenPauseMenu loads the island and
 * presses Escape, so the tests can inspect the menu's panels. The log panel's save button writes a
 * zip of the session's log, and the ascent line takes its colour from the Apocalypse level in the
 * room properties. The Accolades page switches between the game's badge board and the mod's. The
 * F6 test shows the test window opens only once a developer file exists in the mod's state folder,
 * and each test returns to the title and resets what it changed.
 */
using System.IO;
using System.IO.Compression;
using System.Linq;
using HarmonyLib;
using Photon.Pun.StandIn;
using TrueFinalAscent;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.StandIn;
using UnityEngine.UI;
using Xunit;

namespace FinalAscent.Tests
{
    [Collection("plugin")]
    public class ToolsTests
    {
        public ToolsTests(PluginFixture start)
        {
        }

        // The island's pause menu, opened.
        internal static GameObject OpenPauseMenu()
        {
            Host.LoadScene("WilIsland");
            Host.PressKey(UnityEngine.InputSystem.Key.Escape);
            // One frame lets the menu open after the key press.
            Host.RunFrames(1);
            return Object.FindFirstObjectByType<PauseMenuHandler>().gameObject;
        }

        // Job 88: the pause menu's log panel saves the running session's logs as one zip.
        [Fact]
        public void LogPanelSavesTheRunningSessionAsAZip()
        {
            PhotonHost.StartOffline("airport");
            OpenPauseMenu();
            try
            {
                // A line unique to this test, written through the plugin's log so it can be found
                // in the zip.
                Plugin.Log.LogInfo("[Test] a line of this session");
                Host.RunFrames(2);
                // The save button is a private static field of the log panel, read by reflection.
                var save = Traverse.Create(typeof(FinalAscentLogPanel)).Field("_save").GetValue<Button>();
                Assert.True(save.interactable);
                save.onClick.Invoke();

                // Single fails if there is no such zip or more than one.
                string zip = Directory.GetFiles(FinalAscentStore.Saved, "TrueFinalAscent-Log-*.zip").Single();
                using (ZipArchive archive = ZipFile.OpenRead(zip))
                using (var reader = new StreamReader(archive.GetEntry("bepinex.log").Open()))
                {
                    Assert.Contains("[Test] a line of this session", reader.ReadToEnd());
                }
            }
            finally
            {
                Host.LoadScene("Title");
            }
        }

        // Job 85: the pause menu gets one overview line: the ascent, in the Apocalypse level's colour.
        [Fact]
        public void PauseMenuShowsOneAscentLineInTheApocalypseColour()
        {
            PhotonHost.StartOffline("airport");
            Ascents.currentAscent = 3;
            // The Apocalypse flag and level are both room properties; the level is stored as an
            // int.
            Photon.Pun.PhotonNetwork.CurrentRoom.SetCustomProperties(new ExitGames.Client.Photon.Hashtable
                { { FinalAscentApocalypse.RoomKey, true }, { FinalAscentApoLevel.RoomKey, (int)ApoLevel.Impossible } });
            try
            {
                GameObject menu = OpenPauseMenu();
                Host.RunFrames(2);
                Transform line = menu.transform.Find(AscentOverviewPanel.Name);
                // Exactly one label shows the menu got a single ascent line, not one per refresh.
                Assert.Single(menu.GetComponentsInChildren<FinalAscentApocalypseLabel>(true));
                var text = line.GetComponentInChildren<TMPro.TextMeshProUGUI>(true);
                Assert.Equal(FinalAscentApoLevel.ColorOf(ApoLevel.Impossible), text.color);
                Assert.StartsWith("Ascent 3", text.text);
            }
            finally
            {
                // Writing null removes both keys from the room, so later tests see no Apocalypse.
                Photon.Pun.PhotonNetwork.CurrentRoom.SetCustomProperties(new ExitGames.Client.Photon.Hashtable
                    { { FinalAscentApocalypse.RoomKey, null }, { FinalAscentApoLevel.RoomKey, null } });
                Ascents.currentAscent = 0;
                Host.LoadScene("Title");
            }
        }

        // Job 82: the pause menu's Accolades page gets the switch to the mod's badge board, which then titles the page;
        // back on the game's board each slot holds the game's badge.
        [Fact]
        public void AccoladesPageSwitchesToTheModsBadgeBoard()
        {
            // Records which board was shown, so finally can put it back.
            bool wore = FinalAscentBadgeSash.Tfa;
            try
            {
                GameObject menu = OpenPauseMenu();
                Host.RunFrames(1);
                Button[] tabs = menu.transform.Find("Accolades").GetComponentsInChildren<Button>();
                tabs.Single(b => b.name == "FA_TabTfa").onClick.Invoke();
                Host.RunFrames(1);
                Assert.Equal(FinalAscentText.Get("badge.sash.title"), menu.GetComponentInChildren<PauseBadgesMenu>().scoutTitleText.text);
                tabs.Single(b => b.name == "FA_TabPeak").onClick.Invoke();
                BadgeManager board = menu.GetComponentInChildren<BadgeManager>();
                // Compares the slots' data with the board's data in order, showing each slot holds
                // the game's badge again.
                Assert.Equal(board.badgeData, board.GetComponentsInChildren<BadgeUI>().Select(slot => slot.data));
            }
            finally
            {
                FinalAscentBadgeSash.Tfa = wore;
                Host.LoadScene("Title");
            }
        }

        // Job 90: F6 opens the test menu only while the developer file lies in the mod's folder.
        [Fact]
        public void F6OpensTheTestMenuOnlyForTheDeveloper()
        {
            PhotonHost.StartOffline("airport");
            Host.LoadScene("Airport");
            var body = new GameObject("Character");
            Character.localCharacter = body.AddComponent<Character>();
            // The path of developer.txt in the mod's state folder; the file does not exist at
            // first, so F6 is ignored.
            string flag = FinalAscentStore.State("developer.txt");
            try
            {
                Host.PressKey(Key.F6);
                Host.RunFrames(1);
                Assert.Null(Object.FindObjectOfType<FinalAscentTestWindow>());

                File.WriteAllText(flag, "");
                // Waits 320 frames after writing the file before pressing F6 again, giving the
                // file check time to see it.
                Host.RunFrames(320);
                Host.PressKey(Key.F6);
                Host.RunFrames(1);
                Assert.True(Object.FindObjectOfType<FinalAscentTestWindow>().isOpen);
            }
            finally
            {
                File.Delete(flag);
                // After deleting the flag, the same wait lets the check see it gone before other
                // tests run.
                Host.RunFrames(320);
                Object.Destroy(body);
                Host.RunFrames(1);
            }
        }
    }
}
