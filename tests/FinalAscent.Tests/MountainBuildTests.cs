using System.Collections.Generic;
using System.IO;
using System.Linq;
using Photon.Pun;
using Photon.Pun.StandIn;
using TMPro;
using TrueFinalAscent;
using UnityEngine;
using UnityEngine.StandIn;
using Xunit;
using Zorro.Core;

namespace FinalAscent.Tests
{
    [Collection("plugin")]
    public class MountainBuildTests
    {
        public MountainBuildTests(PluginFixture start)
        {
        }

        // The host's start as the kiosk's RPCs bring it: the seed and picks, then the island's load, whose
        // InitializeMap the mod holds back for the build.
        private static void BeginLoad(int seed, string picks)
        {
            PhotonHost.StartOffline("mountain");
            Host.LoadScene("Airport");
            PhotonView kiosk = Object.FindFirstObjectByType<AirportCheckInKiosk>().photonView;
            kiosk.RPC("RPC_FinalAscentSetup", RpcTarget.All, seed, picks);
            kiosk.RPC("BeginIslandLoadRPC", RpcTarget.All, "WilIsland", TrueFinalAscent.FinalAscent.AscentMarker, new byte[0]);
        }

        internal static List<FinalAscentStage> Build(int seed, string picks)
        {
            BeginLoad(seed, picks);
            // The build's light bake goes on in the background while the frames run.
            Assert.True(Host.RunFramesUntil(() => !LoadingScreenHandler.loading, 3000));
            Assert.True(FinalAscentBuilder.Ready);
            return FinalAscentSegments.AllStages().ToList();
        }

        private static Vector3? Fire(FinalAscentStage stage) =>
            stage.Campfire != null ? stage.Campfire.GetComponentInChildren<Campfire>(true).transform.position : null;

        // The variant standing in each of the island's variant sets.
        private static string[] Variants() =>
            Object.FindObjectsByType<BiomeVariant>(FindObjectsInactive.Include, FindObjectsSortMode.None).Select(v => v.gameObject)
                .Concat(Object.FindObjectsByType<VariantObject>(FindObjectsInactive.Include, FindObjectsSortMode.None).Select(v => v.gameObject))
                .Where(v => v.activeSelf).Select(v => v.transform.parent.name + "/" + v.name).OrderBy(n => n).ToArray();

        // The summit the run climbs to: the one the build made current, else the one it left standing.
        private static float Summit =>
            (Singleton<PeakHandler>.Instance ?? Object.FindFirstObjectByType<PeakHandler>(FindObjectsInactive.Include)).transform.position.y;

        // Job 1: each stage starts at the fire of the one below it, a stage followed by another in its segment has
        // one fire that switches to the next, the summit stands above them all; the same seed builds the same
        // mountain again.
        [Fact]
        public void ClassicBuildStacksTheStagesAndRepeatsForTheSameSeed()
        {
            try
            {
                List<FinalAscentStage> stages = Build(1801, "");
                Assert.Equal(10, stages.Count);
                for (int i = 0; i < stages.Count; i++)
                {
                    if (stages[i].Next != null)
                    {
                        Campfire fire = Assert.Single(stages[i].Campfire.GetComponentsInChildren<Campfire>(true));
                        Assert.True(FinalAscentSegments.TryGetStage(fire, out FinalAscentStage switched) && switched == stages[i]);
                    }
                    if (Fire(stages[i]) is Vector3 own)
                    {
                        Assert.True(Summit > own.y);
                    }
                    if (i > 0 && Fire(stages[i - 1]) is Vector3 below)
                    {
                        Assert.True(Vector3.Distance(stages[i].Terrain.transform.position, below) < 50f, stages[i].Title);
                    }
                }
                var placed = stages.Select(s => Fire(s)).ToList();
                string[] variants = Variants();
                Assert.Equal(5, variants.Length);

                // The second build generates afresh instead of unpacking the map the first one saved.
                foreach (string saved in Directory.GetFiles(FinalAscentMapCache.Folder, "1801_*"))
                {
                    File.Delete(saved);
                }
                List<FinalAscentStage> again = Build(1801, "");
                Assert.Equal(placed, again.Select(s => Fire(s)).ToList());
                Assert.Equal(variants, Variants());
            }
            finally
            {
                Host.LoadScene("Title");
            }
        }

        // Jobs 4, 5, 6: the Builder's chain stands in its order, the descending Tropics turned, the Alpine planned
        // at twice its length, and the summit above every fire.
        [Fact]
        public void BuilderChainBuildsInItsOrderUnderTheSummit()
        {
            try
            {
                List<FinalAscentStage> stages = Build(1802, "ch=S,A*200,-T,M,K|cz=never");
                Assert.Equal(new[] { ChainKind.Shore, ChainKind.Alpine, ChainKind.Tropics, ChainKind.Mesa, ChainKind.Kiln },
                    stages.Select(s => s.Kind));
                ChainInstance alpine = FinalAscentChain.Instances[1];
                Assert.Equal(200, alpine.Percent);
                Assert.True(alpine.Grow.y > 0f);
                Assert.True(FinalAscentChain.Instances[2].Down);
                Assert.All(stages.Where(s => s.Campfire != null), s => Assert.True(Summit > Fire(s).Value.y, s.Title));
            }
            finally
            {
                Host.LoadScene("Title");
            }
        }

        // Job 12: on a first and a second run the loading screen stays up while the mountain is built and lets go
        // once the build has ended.
        [Fact]
        public void LoadingScreenHoldsUntilTheMountainStands()
        {
            try
            {
                for (int run = 0; run < 2; run++)
                {
                    BeginLoad(1803, "");
                    Assert.False(FinalAscentBuilder.Ready);
                    bool built = false;
                    Assert.True(Host.RunFramesUntil(() =>
                    {
                        built |= FinalAscentBuilder.Building;
                        Assert.True(LoadingScreenHandler.loading || FinalAscentBuilder.Ready);
                        return !LoadingScreenHandler.loading;
                    }, 600));
                    Assert.True(built);
                    Assert.False(FinalAscentBuilder.Building);
                }
            }
            finally
            {
                Host.LoadScene("Title");
            }
        }

        // Jobs 6, 10: a descending Tropics gets its foot plateau and the floor patch from the camp before, its stage
        // ends at the foot camp; a Kiln turned down after the Citadel gets the dome floor between them; the turned
        // Kiln's bridge and the turned Nadir's bank stand in their blocks' frames.
        [Fact]
        public void DescendingBlocksGetTheirFeetFloorsAndFootCamp()
        {
            try
            {
                List<FinalAscentStage> stages = Build(1804, "ch=S,A,-T,M,Z,-K,G,-N|cz=never");
                Assert.Equal(FinalAscentDescent.FootFire(2), Fire(stages[2]));
                Assert.Equal("FA_DescentFoot~3", FinalAscentDescent.GroundOf(2).name);
                Assert.NotNull(FinalAscentChain.AddOnParent(FinalAscentChain.Instances[2]).Find("FA_DescentCampFloor~3"));
                Assert.NotNull(FinalAscentDescent.DomeFloorOf(5));
                // Each descending block's root stands turned in its frame, the ground its feet and camps are laid on.
                foreach (ChainInstance down in FinalAscentChain.Instances.Where(i => i.Down))
                {
                    FinalAscentChain.FrameOf(down, out Vector3 origin, out Quaternion turn);
                    Assert.Equal((origin, turn), (down.Root.transform.position, down.Root.transform.rotation));
                    // The Kiln's bridge and the Nadir's bank, laid on the turned root, stand in the same frame: turned once.
                    Transform laid = down.Root.GetComponentsInChildren<Transform>(true).FirstOrDefault(t => t.name is "FA_KilnBridge" or "FA_NadirBank");
                    if (down.Kind != ChainKind.Tropics) Assert.Equal((origin, turn), (laid.position, laid.rotation));
                }
            }
            finally
            {
                Host.LoadScene("Title");
            }
        }

        // Job 12: while the mountain is built the loading screen lists the build's units by name and ticks each off
        // once the generation has run its steps.
        [Fact]
        public void LoadingScreenTicksOffTheBuildsUnits()
        {
            try
            {
                BeginLoad(1805, "ch=S,A,K|cz=never");
                string strip = null;
                Assert.True(Host.RunFramesUntil(() =>
                {
                    if (FinalAscentBuilder.Building && GameObject.Find("FA_LoadHud") is GameObject hud)
                    {
                        strip = hud.GetComponentsInChildren<TMP_Text>(true)[1].text;
                    }
                    return !LoadingScreenHandler.loading;
                }, 600));
                Assert.Contains("<color=#78D97A>" + FinalAscentChain.TitleOf(ChainKind.Kiln), strip);
                Assert.DoesNotContain("biome.", strip);
            }
            finally
            {
                Host.LoadScene("Title");
            }
        }

        // Job 13: the build bakes its blocks' light into the island's light volume, and the light of the block the
        // climbers stand in is put up, shaded by the map: above the beach the ground hides about half the sky.
        [Fact]
        public void BuildBakesItsBlocksLight()
        {
            try
            {
                Plugin.Lighting.Value = Plugin.LightAuto;
                Build(1806, "ch=S,K|cz=never");
                Assert.True(Host.RunFramesUntil(() => FinalAscentLightRegions.Live, 600), "no light put up");
                Assert.True(FinalAscentLightRegions.TrySample(LightVolume.Instance(), new Vector3(0f, 4f, 0f), out Color beach));
                Assert.InRange(beach.a, 0.3f, 0.7f);
            }
            finally
            {
                Host.RunFramesUntil(() => !FinalAscentBuilder.Building, 600);
                Plugin.Lighting.Value = Plugin.LightNone;
                Host.LoadScene("Title");
            }
        }

        // Job 8: a solo Kiln after the Shore gets its bridge from the Shore's exit to its mouth, standing once at the
        // Kiln's offset: a ray down the lane at the mouth meets it; the Nadir after it is stripped of the void's boat,
        // soul statue and altar, keeps the soul's music and moves its veil 20 m forward.
        [Fact]
        public void SoloKilnGetsItsBridgeFromTheBlockBefore()
        {
            try
            {
                Build(1807, "ch=S,K,N|cz=never");
                Transform root = FinalAscentChain.Instances[1].Root.transform;
                Transform bridge = root.Find(FinalAscentKilnBridge.BridgeName);
                Assert.NotNull(bridge);
                Assert.NotEmpty(bridge.GetComponentInChildren<MeshFilter>().sharedMesh.triangles);
                Assert.True(Vector3.Distance(root.position, bridge.position) < 1f, bridge.position + " / " + root.position);
                // The lane (x 2) at the mouth's edge (z 1790), in the Kiln's own frame.
                Assert.True(Physics.Raycast(root.TransformPoint(new Vector3(2f, 900f, 1790f)), Vector3.down, out RaycastHit hit, 200f));
                Assert.True(hit.collider.transform.IsChildOf(bridge), hit.collider.name);
                Transform nadir = FinalAscentChain.Instances[2].Root.transform, segment = nadir.Find("Beach/Beach_Segment");
                Assert.Null(segment.Find("Boat") ?? segment.Find("Soul Statue") ?? segment.Find("Platform/Soul Spawner"));
                Assert.NotNull(segment.Find("FA_SoulMusic"));
                Assert.Equal(180f, nadir.InverseTransformPoint(segment.Find("VoidInvisWall").position).z, 3);
            }
            finally
            {
                Host.RunFramesUntil(() => !FinalAscentBuilder.Building, 600);
                Host.LoadScene("Title");
            }
        }

        // Job 8: a solo Kiln after the Citadel gets its rock apron, standing once at the Kiln's
        // offset: a ray down the lane before the mouth, in the Kiln's own frame, meets the apron at its level top.
        [Fact]
        public void SoloKilnAfterTheCitadelGetsItsApronInItsFrame()
        {
            try
            {
                Build(1808, "ch=S,Z,K|cz=never");
                ChainInstance kiln = FinalAscentChain.Instances[2];
                Transform root = kiln.Root.transform, apron = FinalAscentChain.AddOnParent(kiln).Find(FinalAscentKilnApron.ApronName);
                // The Kiln's stage stands off until it is reached, so the ray asks the apron's own collider.
                Ray lane = new Ray(root.TransformPoint(new Vector3(2f, 900f, 1760f)), Vector3.down);
                Assert.True(apron.GetComponent<MeshCollider>().Raycast(lane, out RaycastHit hit, 200f), apron.position + " / " + root.position);
                Assert.Equal(822.625f, root.InverseTransformPoint(hit.point).y, 2);
            }
            finally
            {
                Host.RunFramesUntil(() => !FinalAscentBuilder.Building, 600);
                Host.LoadScene("Title");
            }
        }
    }
}
