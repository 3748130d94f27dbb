using System.IO;
using System.Linq;
using BepInEx;
using Photon.Pun.StandIn;
using TrueFinalAscent;
using UnityEngine;
using UnityEngine.StandIn;
using Xunit;

namespace FinalAscent.Tests
{
    // What a grown block's own grow steps do to the parts standing in it, built from the Builder through the kiosk's load.
    [Collection("plugin")]
    public class GrowStepsTests
    {
        public GrowStepsTests(PluginFixture start)
        {
        }

        private const string Segment = "Beach/Beach_Segment/";

        // A part of a block in its root's frame, the island's frame before the block is moved.
        private static Vector3 At(Transform root, string path) => root.InverseTransformPoint(root.Find(path).position);

        private static void Near(Vector3 expected, Vector3 actual) => Assert.True(Vector3.Distance(expected, actual) < 0.01f, expected + " / " + actual);

        private static string Log() => File.ReadAllText(Path.Combine(Paths.BepInExRootPath, "LogOutput.log"));

        // Job 5: a Nadir at twice its size moves its wreck by the growth, raises its ghost's top, stretches its mood up
        // and back by the growth, moves its ambience with the wall and tiles its lines up the wall; at half its size its
        // lines are squashed. (The Nadir is not the last block: a last one's mood reaches on past the summit.)
        [Fact]
        public void NadirGrowsAndSquashesWhatStandsInIt()
        {
            try
            {
                MountainBuildTests.Build(1831, "ch=S,N*200,A|cz=never");
                Transform before = FinalAscentVoid.Find().transform, root = FinalAscentChain.Instances[1].Root.transform;
                Vector3 grow = FinalAscentChain.Instances[1].Grow;
                Near(At(before, Segment + "Default/Props/Plane") + grow, At(root, Segment + "Default/Props/Plane"));
                Near(At(before, Segment + "NadirAmbience") + grow * 0.5f, At(root, Segment + "NadirAmbience"));
                Assert.Equal(At(before, "Ghost/Top").y + grow.y, At(root, "Ghost/Top").y, 2);
                float Mood(Transform r) => r.Find(Segment + "Void special day").GetComponent<SpecialDayZone>().bounds.size.y;
                Assert.Equal(Mood(before) + grow.y, Mood(root), 2);
                float Back(Transform r) => r.InverseTransformPoint(r.Find(Segment + "Void special day").GetComponent<SpecialDayZone>().bounds.max).z;
                Assert.Equal(Back(before) + grow.z, Back(root), 2);
                Assert.Equal(2, root.Find(Segment + "Default/Trees").Cast<Transform>().Count(t => t.name == "Palms"));
                Assert.Contains("wreck 'Plane' to", Log());
                // The bank under its front stands with its island, at the island's snapped offset.
                Assert.True(Vector3.Distance(root.position, root.GetComponentsInChildren<Transform>(true).First(t => t.name == "FA_NadirBank").position) < 1f);

                MountainBuildTests.Build(1832, "ch=S,N*50|cz=never");
                string spine = Segment + "Default/Base Rocks/NadirSpine";
                Assert.Equal(FinalAscentVoid.Find().transform.Find(spine).GetComponent<PropSpawner_Line>().height / 2f,
                    FinalAscentChain.Instances[1].Root.transform.Find(spine).GetComponent<PropSpawner_Line>().height, 1);
            }
            finally
            {
                Host.RunFramesUntil(() => !FinalAscentBuilder.Building, 600);
                Host.LoadScene("Title");
            }
        }

        // Job 5: a Mesa at twice its size lifts its camp and end point, its top spawners ride the growth, its props are
        // stacked up the grown band, its overhang split, its sun box and its wall stretched.
        [Fact]
        public void MesaAtTwiceItsSizeLiftsItsCampAndStretchesItsWallSpawnersAndSun()
        {
            try
            {
                string[] lifted = { "Desert_Campfire/Snow_Campfire", "Desert_Segment/Misc/End Point", "Desert_Segment/Wall/Rocks/Edge" };
                PhotonHost.StartOffline("mesa");
                Host.LoadScene("WilIsland");
                Transform mesa = Object.FindObjectsByType<Biome>(FindObjectsSortMode.None).Single(b => b.biomeType == Biome.BiomeType.Mesa).transform;
                Vector3[] was = lifted.Select(p => At(mesa, p)).ToArray();
                Vector3 overhang = At(mesa, "Desert_Segment/Wall/Rocks/Big_Overhang"), sun = mesa.Find("Desert_Segment/HotSun").localScale;
                float wall = mesa.Find("Desert_Segment/Wall/Mesa").GetComponent<MeshFilter>().sharedMesh.bounds.max.y;

                // The camp leaves the root for its stage once lifted.
                Transform camp = MountainBuildTests.Build(1833, "ch=S,M*200|cz=never")[1].Campfire.transform;
                Transform root = FinalAscentChain.Instances[1].Root.transform;
                Vector3 delta = FinalAscentGrow.Back(FinalAscentChain.Instances[1]);
                Near(was[0] + delta, root.InverseTransformPoint(camp.position));
                Near(was[1] + delta, At(root, lifted[1]));
                Near(was[2] + delta, At(root, lifted[2]));
                Assert.Equal(3, root.Find("Desert_Segment/Wall/Props").Cast<Transform>().Count(t => t.name == "Cactus"));
                Near(overhang + new Vector3(0f, 30f, 0f) + delta, At(root, "Desert_Segment/Wall/Rocks/Big_Overhang~t"));
                Near(sun + delta, root.Find("Desert_Segment/HotSun").localScale);
                Assert.Equal(wall + delta.y, root.Find("Desert_Segment/Wall/Mesa").GetComponent<MeshFilter>().sharedMesh.bounds.max.y, 2);
                Assert.Contains("lifted 2, spawners Edge, Big_Overhang, Cactus (6 tiles), sun HotSun", Log());
            }
            finally
            {
                Host.RunFramesUntil(() => !FinalAscentBuilder.Building, 600);
                Host.LoadScene("Title");
            }
        }
    }
}
