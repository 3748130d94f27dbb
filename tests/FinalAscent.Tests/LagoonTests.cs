using System.Collections.Generic;
using System.IO;
using System.Linq;
using BepInEx;
using TrueFinalAscent;
using UnityEngine;
using UnityEngine.StandIn;
using Xunit;

namespace FinalAscent.Tests
{
    // The lagoon: a Shore row in the flat form, built by its own build from the kiosk's start.
    [Collection("plugin")]
    public class LagoonTests
    {
        public LagoonTests(PluginFixture start)
        {
        }

        private static void End()
        {
            Host.RunFramesUntil(() => !FinalAscentBuilder.Building, 600);
            Host.LoadScene("Title");
        }

        // Job 7: the place's plan puts large islands in the field and landmarks on them; each planned shelter and camp
        // stands under the dress holder, and the slot's last landmark line names what was laid.
        private static void LandmarksStand(ChainInstance place, Transform segment)
        {
            FinalAscentShoreFlat.Layout plan = FinalAscentShoreFlat.LayoutFor(place);
            Assert.True(plan.PlacedLarge > 0, "no large island placed");
            var planned = new Dictionary<string, int> { { "TFA_FlatShelter", plan.Shelters.Count }, { "TFA_FlatCamp", plan.Camps.Count } };
            Assert.True(planned.Values.Sum() > 0, "no shelter or camp planned on " + plan.PlacedLarge + " large islands");
            Transform dress = segment.Find(FinalAscentGrow.FlatDressName);
            Assert.NotNull(dress);
            foreach (var kind in planned) Assert.Equal(kind.Value, dress.Cast<Transform>().Count(t => t.name.StartsWith(kind.Key)));
            string line = File.ReadAllLines(Path.Combine(Paths.BepInExRootPath, "LogOutput.log"))
                .Last(l => l.Contains("Grow Shore slot " + (place.Index + 1) + " p" + place.Percent.ToString("000") + ": flat landmarks: "));
            Assert.DoesNotContain("none planned", line);
        }

        // Job 33: a flat Shore at four times its size stands on its field's ground, laid on the terrain layer with
        // colliders, holds its rest island, and its sea finds stand on the reef by the kinds the plan gives them; its
        // large islands carry their landmarks, each planned arch and named jungle plant among them, and its serpents.
        [Fact]
        public void FlatShoreStandsOnItsFieldWithItsRestIslandAndFinds()
        {
            try
            {
                MountainBuildTests.Build(3301, "ch==S*400,T|cz=never");
                ChainInstance place = FinalAscentChain.Instances[0];
                Transform segment = place.Root.transform.Find("Beach_Segment/" + FinalAscentGrow.ShoreSegmentName);
                Transform[] ground = segment.Cast<Transform>().Where(t => t.name.StartsWith(FinalAscentGrow.FlatFieldName)).ToArray();
                Assert.NotEmpty(ground);
                Assert.All(ground, t => Assert.True(t.gameObject.layer == FinalAscentGrow.TerrainLayer && t.GetComponent<MeshCollider>() != null));
                Assert.NotNull(segment.Find(FinalAscentGrow.FlatRestName));
                Transform reef = segment.Find(FinalAscentGrow.FlatReefName);
                var names = new Dictionary<int, string> { { 0, "TFA_FindAnchor" }, { 1, "TFA_FindBarrels" }, { 3, "TFA_FindGiantClam" } };
                List<FinalAscentShoreFlat.SeaFind> finds = FinalAscentShoreFlat.LayoutFor(place).Finds;
                Assert.Contains(finds, f => names.ContainsKey(f.Kind));
                for (int i = 0; i < finds.Count; i++)
                {
                    if (names.TryGetValue(finds[i].Kind, out string name)) Assert.NotNull(reef.Find(name + (i + 1)));
                }
                LandmarksStand(place, segment);
                FinalAscentShoreFlat.Layout plan = FinalAscentShoreFlat.LayoutFor(place);
                Transform[] dress = segment.Find(FinalAscentGrow.FlatDressName).Cast<Transform>().ToArray();
                Assert.NotEmpty(plan.Arches);
                Assert.Equal(plan.Arches.Count, dress.Count(t => t.name.StartsWith("TFA_FlatArch")));
                Assert.Contains(dress, t => t.name.StartsWith("TFA_FlatSerpent"));
                int named = plan.Jungle.Count(p => FinalAscentShoreFlat.JungleNames[p.Kind] != null);
                Assert.True(named > 0, "no named jungle plant planned");
                Assert.Equal(named, dress.Count(t => t.name.StartsWith("TFA_FlatJungle")));
            }
            finally
            {
                End();
            }
        }

        // Job 33: a flat Shore at its own size gets its after-generation step as at four times its size: the planned
        // pieces of its wreck lie in its trail, and its landmarks are laid as planned.
        [Fact]
        public void FlatShoreAtItsOwnSizeLaysItsWreckAndLandmarks()
        {
            try
            {
                MountainBuildTests.Build(3303, "ch==S,T|cz=never");
                ChainInstance place = FinalAscentChain.Instances[0];
                Transform segment = place.Root.transform.Find("Beach_Segment/" + FinalAscentGrow.ShoreSegmentName);
                List<FinalAscentShoreFlat.Piece> pieces = FinalAscentShoreFlat.LayoutFor(place).Pieces;
                Assert.NotEmpty(pieces);
                Assert.Equal(pieces.Count, segment.Find("TFA_ShoreFlatWreck").childCount);
                LandmarksStand(place, segment);
            }
            finally
            {
                End();
            }
        }

        // Job 31: the first flat Shore whose plan marks a giant clam holds the pearl in it; when the run comes up to
        // that stage, the clam's loot spot gives the pearl.
        [Fact]
        public void FlatShoresMarkedGiantClamGivesThePearl()
        {
            try
            {
                // The flat Shore (slot 4) follows the Caldera in the map's second segment, where the game moves the map on.
                FinalAscentStage caldera = MountainBuildTests.Build(3302, "ch=A,M,C,=S*400|cz=never")[2];
                MapHandler.GoToSegment((Segment)caldera.SegmentIndex);
                Host.RunFrames(5);
                Assert.Null(Object.FindFirstObjectByType<FinalAscentPearlItem>());
                caldera.Campfire.GetComponentInChildren<Campfire>(true).Light_Rpc(true, 0f);
                Assert.True(Host.RunFramesUntil(() => Object.FindFirstObjectByType<FinalAscentPearlItem>() != null, 600), "no pearl came out of the clam");
            }
            finally
            {
                End();
            }
        }
    }
}
