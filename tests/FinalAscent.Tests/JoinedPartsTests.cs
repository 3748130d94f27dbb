using System.Linq;
using System.Reflection;
using Photon.Pun.StandIn;
using TrueFinalAscent;
using TrueFinalAscent.Api;
using UnityEngine;
using UnityEngine.StandIn;
using Xunit;

namespace FinalAscent.Tests
{
    // Parts that stood uncalled beside their job, each seen through the job's start.
    [Collection("plugin")]
    public class JoinedPartsTests
    {
        public JoinedPartsTests(PluginFixture start)
        {
        }

        // Flash Freeze turns the island's waterfall into ice to climb, dressed in the frost bundle's fall look.
        [Fact]
        public void FlashFreezeDressesTheWaterfallInTheFallLook()
        {
            PhotonHost.StartOffline("island");
            Host.LoadScene("WilIsland");
            Character scout = Character.localCharacter;
            var fall = new GameObject("Waterfall");
            fall.AddComponent<MeshFilter>().sharedMesh = new Mesh();
            MeshRenderer look = fall.AddComponent<MeshRenderer>();
            look.sharedMaterial = new Material(Shader.Find("Peak/Waterfall"));
            try
            {
                Assert.Equal(TfaWeatherResult.Started, TfaWeather.Start("testmod", "shockfrost", new TfaWeatherParams { Warn = false, Seconds = 60f }));
                Assert.True(Host.RunFramesUntil(() => FinalAscentShockFrostIce.Solid, 1200), "the ice never set");
                Assert.Same(FinalAscentShockFrost.FallMaterial, look.sharedMaterial);
                Assert.True(FinalAscentShockFrostLava.OnWaterFall(fall.GetComponent<Collider>()));
            }
            finally
            {
                TfaWeather.Stop("testmod");
                Host.RunFrames(2);
                Object.Destroy(fall);
                Object.Destroy(scout.gameObject);
                Host.RunFrames(1);
            }
        }

        // Job 5: a block at 300 % is a giant, and its spawners give up after 200 failed tries instead of the game's 1500.
        [Fact]
        public void AGiantBlocksSpawnersGiveUpEarly()
        {
            try
            {
                Build(1824, "ch=S,M*300|cz=never");
                PropSpawner edge = FinalAscentChain.Instances[1].Root.transform.Find("Desert_Segment/Wall/Rocks/Edge").GetComponent<PropSpawner>();
                FieldInfo tries = typeof(PropSpawner).GetField("numConsecutiveAttempts", BindingFlags.NonPublic | BindingFlags.Instance);
                Assert.Equal(FinalAscentGiants.GiveUpAfter, tries.GetValue(edge));
            }
            finally
            {
                Host.RunFramesUntil(() => !FinalAscentBuilder.Building, 600);
                Host.LoadScene("Title");
            }
        }

        // Job 4: a block's copy comes without the grass and the editor gizmos of its original, which keeps its grass.
        [Fact]
        public void ABlocksCopyLeavesItsGrassAndGizmosBehind()
        {
            try
            {
                Build(1825, "ch=S,A,A|cz=never");
                GameObject original = FinalAscentChain.Instances[1].Root, copy = FinalAscentChain.Instances[2].Root;
                Assert.Single(original.GetComponentInChildren<GrassChunk>(true).GrassPoints);
                Assert.Null(copy.GetComponentInChildren<GrassChunk>(true));
                Assert.Null(copy.GetComponentInChildren<GrassRenderer>(true));
                Assert.Null(copy.GetComponentInChildren<LazyGizmo>(true));
            }
            finally
            {
                Host.RunFramesUntil(() => !FinalAscentBuilder.Building, 600);
                Host.LoadScene("Title");
            }
        }

        // Job 5: a Kiln at twice its size gets the rib rocks of its grown surface, stood on the cone's stretched hull
        // from the stock rock kit of the segment's edges, up above where the vanilla hull ends.
        [Fact]
        public void KilnAtTwiceItsSizeGetsItsSurfaceRocks()
        {
            try
            {
                Build(1811, "ch=S,K*200|cz=never");
                Transform root = FinalAscentChain.Instances[1].Root.transform;
                Transform rocks = root.Find("VolcanoModel/" + FinalAscentGrow.KilnRocksName);
                Assert.NotNull(rocks);
                Transform[] placed = rocks.Cast<Transform>().ToArray();
                Assert.NotEmpty(placed);
                Assert.All(placed, r => Assert.Equal("TFA_KilnRock Rock", r.name));
                Assert.Contains(placed, r => r.position.y > root.position.y + FinalAscentGrow.KilnBands[1]);
            }
            finally
            {
                Host.RunFramesUntil(() => !FinalAscentBuilder.Building, 600);
                Host.LoadScene("Title");
            }
        }

        // Job 20: a Gloom at four times its size gets a rest on an island in its swamp, finished after generation
        // with the roof on its posts, leaves copied from the jungle camp's bush on it, the light beam over the camp
        // and three seats of the camp fire's log around it.
        [Fact]
        public void LongGloomsRestGetsItsRoofBeamSeatsAndLeaves()
        {
            try
            {
                Build(1812, "ch=S,G*400|cz=never");
                Transform rest = FinalAscentChain.Instances[1].Root.transform.Find("Swamp_Segment/" + FinalAscentGrow.RestHolderName);
                Assert.NotNull(rest);
                Transform roof = rest.Find("TFA_RestRoof");
                Assert.NotNull(roof);
                Assert.Equal(4, roof.GetComponentsInChildren<CapsuleCollider>().Length);
                Assert.Contains(roof.GetComponentsInChildren<Transform>(), t => t.name == "TFA_RestLeaves");
                Transform beam = rest.Find("TFA_RestBeam");
                Transform[] seats = rest.Cast<Transform>().Where(t => t.name == "TFA_RestSeat").ToArray();
                Assert.Equal(3, seats.Length);
                Assert.All(seats, seat => Assert.True(Vector3.Distance(seat.position, beam.position) < 4f));
            }
            finally
            {
                Host.RunFramesUntil(() => !FinalAscentBuilder.Building, 600);
                Host.LoadScene("Title");
            }
        }

        // Job 10: a run opening on the Alpine gets its start camp's plateau in the Alpine's start style: the gate
        // over the hiker path stands of the boulders the style names, in the ice the style paints its rocks with.
        [Fact]
        public void AlpineStartCampsGateStandsInTheStylesIce()
        {
            try
            {
                Build(1813, "ch=A,M|cz=never");
                Transform[] gate = FinalAscentStartCamp.Holder.GetComponentsInChildren<Transform>()
                    .Where(t => t.name == "FA_StartGateRock").ToArray();
                Assert.Equal(2, gate.Length);
                Assert.All(gate, r => Assert.Equal("M_Rock_ice", r.GetComponent<MeshRenderer>().sharedMaterial.name));
            }
            finally
            {
                Host.RunFramesUntil(() => !FinalAscentBuilder.Building, 600);
                Host.LoadScene("Title");
            }
        }

        private static void Build(int seed, string picks) => MountainBuildTests.Build(seed, picks);
    }
}
