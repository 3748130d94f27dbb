/*
 * Walks the Final Ascent setup window as a player reaches it. Airport opens the boarding pass
 * offline, Arrow steps its index, StartGame opens the window, and Push clicks the visible button
 * whose text matches a caption. Start either begins a run, whose build Back waits out before
 * returning to the title and resetting the ascent, or is refused with a message on screen. The
 * maps tests write entries into the map cache on disk, and each test closes the window or goes
 * back so the next one starts at a fresh airport.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using HarmonyLib;
using Photon.Pun.StandIn;
using TMPro;
using TrueFinalAscent;
using UnityEngine;
using UnityEngine.StandIn;
using UnityEngine.UI;
using Xunit;
using Zorro.Core;

namespace FinalAscent.Tests
{
    // The setup window as a player reaches it: the airport's boarding pass, its arrows and Start, then the window's
    // own tabs and buttons, up to the kiosk's load.
    [Collection("plugin")]
    public class SetupWindowTests
    {
        public SetupWindowTests(PluginFixture start)
        {
        }

        private static BoardingPass Airport()
        {
            // An offline room first, so the scene load and the pass work without a network.
            PhotonHost.StartOffline("airport");
            Host.LoadScene("Airport");
            BoardingPass pass = Object.FindFirstObjectByType<BoardingPass>(FindObjectsInactive.Include);
            pass.Open();
            return pass;
        }

        // One press of the pass's arrow: the index steps and the pass relabels itself.
        private static void Arrow(BoardingPass pass, int step)
        {
            pass.ascentIndex += step;
            // Setting ascentIndex alone does not relabel the pass, so the private UpdateAscent is
            // invoked by reflection after the step.
            AccessTools.Method(typeof(BoardingPass), "UpdateAscent").Invoke(pass, null);
        }

        private static T Shown<T>(System.Func<T, bool> which) where T : Component =>
            Object.FindObjectsOfType<T>().Where(c => c.gameObject.activeInHierarchy).Last(which);

        internal static void Push(string caption) =>
            Shown<Button>(b => b.GetComponentInChildren<TMP_Text>(true)?.text == FinalAscentText.Get(caption)).onClick.Invoke();

        private static bool Said(string text) => Object.FindObjectsOfType<TMP_Text>().Any(t => t.text == text);

        // The run's build ends, then leaving for the title ends the round, as in the game.
        internal static void Back()
        {
            // Waits up to 900 frames for both the build and the loading screen before leaving.
            Host.RunFramesUntil(() => !FinalAscentBuilder.Building && !LoadingScreenHandler.loading, 900);
            Host.LoadScene("Title");
            // Resets the game's ascent so the next test does not inherit it.
            Ascents.currentAscent = 0;
        }

        [Fact]
        public void FinalAscentOpensTheWindowWhoseStartLoadsTheRunAtTheTypedSeedAndEarnedAscent()
        {
            BoardingPass pass = Airport();
            // The earned ascent is raised to 3 so that grade can be chosen, and it is put back to
            // 0 in finally.
            Singleton<AchievementManager>.Instance.maxAscent = 3;
            try
            {
                pass.ascentIndex = FinalAscentDifficulty.Highest;
                // One step past the highest grade lands on the Final Ascent entry, as its title
                // shows.
                Arrow(pass, 1);
                Assert.Equal(FinalAscentText.Get("mode.title"), pass.ascentTitle.text);
                pass.StartGame();
                Assert.True(FinalAscentSetupWindow.IsOpen);
                // Opening the window leaves the game's ascent at 0 until Start is pressed.
                Assert.Equal(0, Ascents.currentAscent);

                Push("tab.setup");
                Shown<Toggle>(t => t.GetComponentInChildren<TMP_Text>().text == FinalAscentText.Get("seed.random")).isOn = false;
                Shown<TMP_InputField>(f => true).text = "4242";
                TMP_Dropdown grades = Shown<TMP_Dropdown>(d => d.options[0].text == FinalAscentDifficulty.TitleOf(-1));
                Assert.Equal(6, grades.options.Count); // Tenderfoot, Peak, 1 to 3, Custom
                // Index 4 of Tenderfoot, Peak, 1, 2, 3, Custom is grade 3, which Start turns into
                // currentAscent 3.
                grades.value = 4;
                Push("button.start");

                Assert.True(TrueFinalAscent.FinalAscent.Active);
                Assert.Equal(4242, TrueFinalAscent.FinalAscent.Seed);
                Assert.Equal(3, Ascents.currentAscent);
            }
            finally
            {
                Singleton<AchievementManager>.Instance.maxAscent = 0;
                Back();
            }
        }

        // Job 3: the Custom grade's pen opens the pass's Customize window with its Mini Run locked; its Back unlocks it and
        // closes the window.
        [Fact]
        public void CustomGradesPenOpensTheCustomizeWindowWithMiniRunLocked()
        {
            BoardingPass pass = Airport();
            try
            {
                pass.ascentIndex = FinalAscentDifficulty.Highest;
                Arrow(pass, 1);
                pass.StartGame();
                Push("tab.setup");
                TMP_Dropdown grades = Shown<TMP_Dropdown>(d => d.options[0].text == FinalAscentDifficulty.TitleOf(-1));
                // The last option is Custom.
                grades.value = grades.options.Count - 1;
                // The pen has no caption, so it is found by its membership in the window's private
                // _pens list, read by reflection.
                Shown<Button>(b => Traverse.Create(Object.FindObjectOfType<FinalAscentSetupWindow>()).Field("_pens").GetValue<List<Button>>().Contains(b)).onClick.Invoke();
                CustomOptionsWindow custom = pass.customOptionsWindow;
                Assert.True(custom.isOpen);
                Assert.False(custom.miniRunButton.interactable);
                // OpenBoardingPass is the Customize window's Back.
                custom.OpenBoardingPass();
                Assert.True(custom.miniRunButton.interactable);
                Assert.False(custom.isOpen);
            }
            finally
            {
                // Clears the custom choice so later tests do not start a custom run.
                FinalAscentCustomRun.Chosen = false;
                pass.customOptionsWindow.Close();
                FinalAscentSetupWindow.CloseWithPass();
                Back();
            }
        }

        [Fact]
        public void BuilderKeepsAPastedChainsVariantsAndStartsABuilderRun()
        {
            BoardingPass pass = Airport();
            try
            {
                // One step from AscentMarker lands on the builder mode.
                pass.ascentIndex = TrueFinalAscent.FinalAscent.AscentMarker;
                Arrow(pass, 1);
                Assert.Equal(FinalAscentText.Get("builder.mode.title"), pass.ascentTitle.text);
                pass.StartGame();

                GUIUtility.systemCopyBuffer = "S3,T2,R4,A";
                Push("chain.paste");
                // Formatting the parsed chain gives back the pasted text, so each row's variant
                // was kept.
                Assert.Equal("S3,T2,R4,A", FinalAscentChain.Format(FinalAscentSetup.Chain));
                Push("button.start");

                Assert.True(TrueFinalAscent.FinalAscent.Active);
                Assert.Equal("S3,T2,R4,A", FinalAscentChain.Format(FinalAscentChain.Run));
            }
            finally
            {
                Back();
            }
        }

        // The chain's check refuses a 51st row, and the window says why and starts nothing.
        [Fact]
        public void BuilderRefusesAChainOfMoreThanFiftyRows()
        {
            BoardingPass pass = Airport();
            try
            {
                pass.ascentIndex = TrueFinalAscent.FinalAscent.AscentMarker;
                Arrow(pass, 1);
                pass.StartGame();
                // 51 rows, one over the limit.
                GUIUtility.systemCopyBuffer = string.Join(",", Enumerable.Repeat("S", 51));
                Push("chain.paste");
                Push("button.start");
                Assert.False(TrueFinalAscent.FinalAscent.Active);
                // Said scans every text component for this exact message.
                Assert.True(Said("At most 50 rows."));

                GUIUtility.systemCopyBuffer = string.Join(",", Enumerable.Repeat("S", 50));
                Push("chain.paste");
                // At 50 rows ProblemHere returns null, meaning the chain is accepted.
                Assert.Null(FinalAscentChain.ProblemHere(FinalAscentChain.Probe(FinalAscentSetup.Chain), out _));
            }
            finally
            {
                FinalAscentSetupWindow.CloseWithPass();
            }
        }

        [Fact]
        public void MapsTabListsASavedMapWhoseExportTheImportViewTakesIn()
        {
            BoardingPass pass = Airport();
            // Saves a four-byte map under seed 777001 as one of the player's own.
            FinalAscentMapCache.Save(new byte[] { 1, 2, 3, 4 }, 777001, "", "", "", "", "Scout", FinalAscentMapCache.OriginOwn);
            pass.ascentIndex = TrueFinalAscent.FinalAscent.AscentMarker;
            pass.StartGame();
            Push("tab.maps");
            Assert.NotNull(Shown<TMP_Text>(t => t.text == FinalAscentText.Format("maps.seed", 777001)));

            Push("maps.export");
            string file = null;
            // The export takes frames; this waits up to 600 for one .tfamap file and the message
            // naming it. SingleOrDefault throws if the folder holds more than one.
            Assert.True(Host.RunFramesUntil(() => (file = Directory.GetFiles(FinalAscentMapTransfer.ExportFolder, "*.tfamap").SingleOrDefault()) != null
                && Said(FinalAscentText.Format("maps.exported", Path.GetFileName(file))), 600, 5));
            // Overwrite is on, so a file already in the import folder does not fail the copy.
            File.Copy(file, Path.Combine(FinalAscentMapTransfer.ImportFolder, Path.GetFileName(file)), true);

            Push("maps.import");
            Push("maps.import.do");
            Assert.True(Host.RunFramesUntil(() => Said(FinalAscentText.Get("maps.imported")), 600, 5));
            FinalAscentSetupWindow.CloseWithPass();
        }

        // A delete armed on one view is dropped when the list is shown again: the next click only asks again.
        [Fact]
        public void MapsDeleteArmedBeforeTheListIsShownAgainAsksAgain()
        {
            BoardingPass pass = Airport();
            FinalAscentMapCache.Save(new byte[] { 5, 6, 7, 8 }, 777002, "", "", "", "", "Scout", FinalAscentMapCache.OriginOwn);
            int saved = FinalAscentMapCache.Entries().Count;
            try
            {
                pass.ascentIndex = TrueFinalAscent.FinalAscent.AscentMarker;
                pass.StartGame();
                Push("tab.maps");
                // The delete button is the page's private _delete, read by reflection.
                Button delete = Traverse.Create(Object.FindObjectOfType<FinalAscentMapsPage>()).Field("_delete").GetValue<Button>();
                // The first click only arms the delete.
                delete.onClick.Invoke();
                Push("maps.import");
                // Going to the import view and back to the saved list drops the armed state.
                Push("maps.saved");
                delete.onClick.Invoke();
                // An unchanged count shows the second click asked again instead of deleting.
                Assert.Equal(saved, FinalAscentMapCache.Entries().Count);
                Assert.True(Said(FinalAscentText.Get("maps.delete.sure")));
            }
            finally
            {
                // Removes every entry with this seed, whether or not the asserts passed.
                FinalAscentMapCache.Entries().Where(e => e.Seed == 777002).ToList().ForEach(FinalAscentMapCache.Delete);
                FinalAscentSetupWindow.CloseWithPass();
            }
        }

        [Fact]
        public void DailyTabStartsTheDaysSeed()
        {
            BoardingPass pass = Airport();
            try
            {
                pass.ascentIndex = TrueFinalAscent.FinalAscent.AscentMarker;
                pass.StartGame();
                Push("tab.daily");
                // Play on the daily tab starts the day's seed and marks the daily run as running.
                Push("maps.play");

                Assert.Equal(FinalAscentDaily.Today, TrueFinalAscent.FinalAscent.Seed);
                Assert.True(FinalAscentDaily.Running);
            }
            finally
            {
                Back();
            }
        }
    }
}
