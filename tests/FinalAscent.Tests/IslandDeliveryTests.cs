using System.Collections.Generic;
using System.IO;
using System.Linq;
using ExitGames.Client.Photon;
using Photon.Pun;
using Photon.Pun.StandIn;
using TrueFinalAscent;
using UnityEngine;
using UnityEngine.StandIn;
using Xunit;
using Statues = Peak.StatueSpawnRandomizationStep;

namespace FinalAscent.Tests
{
    [Collection("plugin")]
    public class IslandDeliveryTests
    {
        public IslandDeliveryTests(PluginFixture start)
        {
        }

        // The run's start as every machine in the room gets it from the kiosk: the seed, then the island's load.
        private static void StartRun(int seed)
        {
            Host.LoadScene("Airport");
            PhotonView kiosk = Object.FindFirstObjectByType<AirportCheckInKiosk>().photonView;
            kiosk.RPC("RPC_FinalAscentSetup", RpcTarget.All, seed, "");
            kiosk.RPC("BeginIslandLoadRPC", RpcTarget.All, "WilIsland", TrueFinalAscent.FinalAscent.AscentMarker, new byte[0]);
        }

        // An event from another player of the room arrives.
        private static void Arrive(byte code, int sender, object content)
        {
            var e = new EventData { Code = code };
            e.Parameters[e.SenderKey] = sender;
            e.Parameters[e.CustomDataKey] = content;
            PhotonNetwork.NetworkingClient.OnEvent(e);
        }

        // Job 17: the host packs its island and answers a guest's request (event 181) with slices (event 180); on the
        // guest a damaged package fails the room's print and is asked for again, the intact one unpacks to the
        // host's island (its package and what it carries, here the statue roll).
        [Fact]
        public void HostsIslandUnpacksOnTheGuestAndADamagedOneIsRefused()
        {
            const int seed = 1817;
            int statues = Statues.statueSpawnOffset;
            var wire = new List<(byte Code, object Content)>();
            PhotonHost.StartOnline("delivery");
            Photon.Realtime.Player other = PhotonHost.Join("other", "other-id");
            PhotonHost.Sent = (code, content, options) => wire.Add((code, content));
            try
            {
                // This machine hosts: it builds and packs the island, and serves the other player's request.
                Statues.statueSpawnOffset = 2;
                StartRun(seed);
                Assert.True(Host.RunFramesUntil(() => !LoadingScreenHandler.loading, 600));
                byte[] package = FinalAscentDelivery.CurrentPackage(seed);
                Arrive(181, other.ActorNumber, new object[] { seed, 0, null });
                Assert.True(Host.RunFramesUntil(() => wire.Any(w => w.Code == 180), 60), "no slices sent");
                object[][] slices = wire.Where(w => w.Code == 180).Select(w => (object[])w.Content).ToArray();

                // Now this machine is a guest of the other, which holds the host's package; the guest has none of it.
                foreach (string copy in Directory.GetFiles(FinalAscentMapCache.Folder, "*_" + FinalAscentDelivery.RoomPrint(seed) + ".map"))
                {
                    File.Delete(copy);
                }
                Statues.statueSpawnOffset = 0;
                wire.Clear();
                PhotonHost.SetMaster(other);
                StartRun(seed);
                Assert.True(Host.RunFramesUntil(() => wire.Any(w => w.Code == 181), 600), "the guest did not ask");

                object[] damaged = (object[])slices[0].Clone();
                byte[] piece = (byte[])((byte[])damaged[3]).Clone();
                piece[piece.Length / 2] ^= 0x5A;
                damaged[3] = piece;
                Arrive(180, other.ActorNumber, damaged);
                Assert.True(Host.RunFramesUntil(() => wire.Count(w => w.Code == 181) == 2, 60), "the damaged package was not refused");
                Assert.Null(FinalAscentDelivery.CurrentPackage(seed));

                foreach (object[] slice in slices)
                {
                    Arrive(180, other.ActorNumber, slice);
                }
                Assert.True(Host.RunFramesUntil(() => !LoadingScreenHandler.loading, 600));
                Assert.Equal(package, FinalAscentDelivery.CurrentPackage(seed));
                Assert.Equal(2, Statues.statueSpawnOffset);
            }
            finally
            {
                PhotonHost.Sent = null;
                Statues.statueSpawnOffset = statues;
                Host.RunFramesUntil(() => !FinalAscentBuilder.Building, 600);
                PhotonHost.StartOffline("airport");
                Host.LoadScene("Title");
                Host.RunFrames(2);
            }
        }
    }
}
