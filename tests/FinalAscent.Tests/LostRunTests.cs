using System.IO;
using Photon.Pun.StandIn;
using UnityEngine;
using UnityEngine.StandIn;
using Xunit;

namespace FinalAscent.Tests
{
    [Collection("plugin")]
    public class LostRunTests
    {
        public LostRunTests(PluginFixture start)
        {
        }

        // In a run, once everyone has been down past the settling time the quicksave is set aside (so Continue
        // does not offer a lost run); someone standing again for 1.5 s puts it back.
        [Fact]
        public void SaveIsSetAsideWhileEveryoneIsDownAndPutBackWhenSomeoneStands()
        {
            PhotonHost.StartOffline("island");
            // The run is entered from the airport, where the mod's watch sees no run for half a second.
            Host.LoadScene("Airport");
            Host.RunFrames(30);
            Host.LoadScene("WilIsland");
            GameObject body = Character.localCharacter.gameObject;
            Character scout = body.GetComponent<Character>();
            string save = Path.Combine(Application.persistentDataPath, "quicksave.peak");
            Directory.CreateDirectory(Application.persistentDataPath);
            File.WriteAllText(save, "run");
            try
            {
                scout.RPCA_PassOut();
                Host.RunFrames(60 * 4);
                Assert.True(File.Exists(save), "set aside before the run settled");
                Host.RunFrames(60 * 2);
                Assert.False(File.Exists(save));
                Assert.Equal("run", File.ReadAllText(save + ".tfa-held"));

                scout.RPCA_UnPassOut();
                Host.RunFrames(60);
                Assert.False(File.Exists(save), "put back before 1.5 s standing");
                Host.RunFrames(60);
                Assert.Equal("run", File.ReadAllText(save));
                Assert.False(File.Exists(save + ".tfa-held"));
            }
            finally
            {
                File.Delete(save);
                File.Delete(save + ".tfa-held");
                Object.Destroy(body);
                Host.LoadScene("Airport");
            }
        }
    }
}
