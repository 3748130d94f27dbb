/*
 * Stages a late join into a room whose master has gone. Two players join, the host is made master
 * and writes the run's room properties, and then it is removed, so the local player loads the
 * island without it. Once the build is done, a second character owned by the other player is
 * spawned and the test waits for the joiner's data to turn dead. Cleanup destroys both characters,
 * waits out any build and resets to an offline airport and the title scene.
 */
using ExitGames.Client.Photon;
using Photon.Pun;
using Photon.Pun.StandIn;
using TrueFinalAscent;
using UnityEngine;
using UnityEngine.StandIn;
using Xunit;

namespace FinalAscent.Tests
{
    [Collection("plugin")]
    public class LateJoinTests
    {
        public LateJoinTests(PluginFixture start)
        {
        }

        // Job 22: the host of a chain run on a block at 200 % leaves the room to a player who joins it late; loading the
        // island with the party's climber more than 300 m away, the joiner enters as a ghost.
        [Fact]
        public void LateJoinerFarBehindThePartyEntersAsAGhost()
        {
            PhotonHost.StartOnline("late ghost room");
            Photon.Realtime.Player host = PhotonHost.Join("host", "host-id"), mate = PhotonHost.Join("mate", "mate-id");
            PhotonHost.SetMaster(host);
            // FA turns the run on, FAs is its seed and FAv its variant string; they are written
            // while host is still master, before it leaves.
            PhotonNetwork.CurrentRoom.SetCustomProperties(new Hashtable { { "FA", true }, { "FAs", 2201 }, { "FAv", "ch=S*200,A|cz=never" } });
            PhotonHost.Remove(host);
            GameObject joiner = null, party = null;
            try
            {
                Host.LoadScene("WilIsland");
                MapHandler.InitializeMap();
                // RunFramesUntil returns false if the build is not done and idle within 600
                // frames, which fails the test here.
                Assert.True(Host.RunFramesUntil(() => FinalAscentBuilder.Done && !FinalAscentBuilder.Building, 600));
                joiner = Character.localCharacter.gameObject;
                // Spawned at (0, 350, 200) through the network, then handed to the mate by
                // overwriting its owner actor number.
                party = PhotonNetwork.Instantiate("Character", new Vector3(0f, 350f, 200f), Quaternion.identity);
                party.GetComponent<PhotonView>().OwnerActorNr = mate.ActorNumber;
                CharacterData data = joiner.GetComponent<Character>().data;
                Assert.True(Host.RunFramesUntil(() => data.dead, 600, 5), "the far late joiner was not made a ghost");
            }
            finally
            {
                // The null checks cover a failure that comes before either character exists.
                if (joiner != null) Object.Destroy(joiner);
                if (party != null) Object.Destroy(party);
                Host.RunFramesUntil(() => !FinalAscentBuilder.Building, 600);
                PhotonHost.StartOffline("airport");
                Host.LoadScene("Title");
                Host.RunFrames(2);
            }
        }
    }
}
