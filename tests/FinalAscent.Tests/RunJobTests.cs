using System;
using System.IO;
using System.Runtime.CompilerServices;
using BepInEx;
using BepInEx.Bootstrap;
using ExitGames.Client.Photon;
using HarmonyLib;
using Peak.Island;
using Photon.Pun;
using Photon.Pun.StandIn;
using TrueFinalAscent;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.StandIn;
using Xunit;

namespace FinalAscent.Tests
{
    [Collection("plugin")]
    public class RunJobTests
    {
        public RunJobTests(PluginFixture start)
        {
        }

        // Job 28: push-to-talk opens the mic of a conscious climber; once passed out, the key no longer transmits, the
        // recorder's mic is switched off and the voice falls silent.
        [Fact]
        public void PassedOutClimberPressingPushToTalkDoesNotTransmit()
        {
            PhotonHost.StartOffline("airport");
            Host.LoadScene("Airport");
            GameObject body = Character.localCharacter.gameObject;
            Character scout = body.GetComponent<Character>();
            CharacterVoiceHandler voice = body.GetComponent<CharacterVoiceHandler>();
            var sending = AccessTools.FieldRefAccess<CharacterVoiceHandler, bool>("m_currentlyTransmitting");
            try
            {
                Host.PressKey(Key.V);
                Host.RunFrames(1);
                Assert.True(sending(voice));
                scout.RPCA_PassOut();
                Host.PressKey(Key.V);
                Host.RunFrames(1);
                Assert.False(sending(voice));
                Assert.False(body.GetComponent<Photon.Voice.Unity.Recorder>().TransmitEnabled);
                Assert.Equal(0f, body.GetComponent<AudioSource>().volume);
            }
            finally
            {
                UnityEngine.Object.Destroy(body);
                Host.RunFrames(1);
            }
        }

        // Job 30: in a Final Ascent run on the island the Roots' waiting raven is kept while a climber is near and sent
        // off once every climber is far; the temple's swinging axe, far away, goes kinematic and swings again once the
        // climber comes near.
        [Fact]
        public void ThriftSendsFarRavensOffAndFreezesFarAxesUntilApproached()
        {
            PhotonHost.StartOffline("thrift");
            TrueFinalAscent.FinalAscent.Active = true;
            Host.LoadScene("WilIsland");
            VoiceThief raven = UnityEngine.Object.FindObjectOfType<VoiceThief>();
            SwingingAxe axe = UnityEngine.Object.FindObjectOfType<SwingingAxe>();
            GameObject body = Character.localCharacter.gameObject;
            body.transform.position = raven.transform.position + new Vector3(20f, 0f, 0f);
            try
            {
                Assert.True(Host.RunFramesUntil(() => axe.rb.isKinematic, 120), "the far axe was left as it was");
                Assert.False(raven.IsLeaving);
                body.transform.position = raven.transform.position + new Vector3(1000f, 0f, 0f);
                Assert.True(Host.RunFramesUntil(() => raven.IsLeaving, 120), "the raven far from every climber stayed");
                body.transform.position = axe.transform.position + new Vector3(50f, 0f, 0f);
                Assert.True(Host.RunFramesUntil(() => !axe.rb.isKinematic, 10), "the approached axe stayed still");
            }
            finally
            {
                TrueFinalAscent.FinalAscent.Active = false;
                UnityEngine.Object.Destroy(body);
                Host.LoadScene("Title");
                Host.RunFrames(2);
            }
        }

        // Job 22: a guest whose climber arrives in the host's Apocalypse run a minute after it started gets the short
        // invulnerability.
        [Fact]
        public void LateJoinerGetsTheShortInvulnerability()
        {
            PhotonHost.StartOnline("late room");
            PhotonHost.SetMaster(PhotonHost.Join("host", "host-id"));
            PhotonNetwork.CurrentRoom.SetCustomProperties(new Hashtable { { FinalAscentApocalypse.RoomKey, true }, { "APOT0", PhotonNetwork.Time - 60d } });
            GameObject body = null;
            try
            {
                Host.LoadScene("WilIsland");
                body = Character.localCharacter.gameObject;
                CharacterAfflictions afflictions = body.GetComponent<Character>().refs.afflictions;
                Assert.True(Host.RunFramesUntil(() => afflictions.HasAfflictionType(Peak.Afflictions.Affliction.AfflictionType.Invincibility, out _), 300, 5),
                    "the late joiner was not made invulnerable");
            }
            finally
            {
                if (body != null) UnityEngine.Object.Destroy(body);
                PhotonHost.StartOffline("airport");
                Host.LoadScene("Title");
                Host.RunFrames(2);
            }
        }

        // Job 22: on a Final Ascent run the island's ReconnectHandler keeps a climber above the old island's top (1300)
        // as a valid place to come back to.
        [Fact]
        public void ReconnectDataAboveTheOldTopStaysValid()
        {
            PhotonHost.StartOffline("reconnect");
            TrueFinalAscent.FinalAscent.Active = true;
            Host.LoadScene("WilIsland");
            GameObject body = Character.localCharacter.gameObject;
            try
            {
                Host.RunFrames(70);
                body.transform.position += Vector3.up * 1400f;
                ReconnectHandler keeper = Zorro.Core.Singleton<ReconnectHandler>.Instance;
                keeper.UpdateReconnectData(body.GetComponent<Character>());
                Assert.True(keeper.records[PhotonNetwork.LocalPlayer.ActorNumber].isValid);
            }
            finally
            {
                TrueFinalAscent.FinalAscent.Active = false;
                UnityEngine.Object.Destroy(body);
                Host.LoadScene("Title");
                Host.RunFrames(2);
            }
        }

        // Job 19: with the expedition save mod loaded, a save archives the run's tallies beside it; loading that
        // save in another run puts the tallies back into the room.
        [Fact]
        public void ExpeditionSaveBringsTheRunsTalliesBackInAnotherRun()
        {
            PhotonHost.StartOffline("expedition");
            Host.LoadScene("WilIsland");
            var holder = new GameObject("ExpeditionSaveManager");
            UnityEngine.Object.DontDestroyOnLoad(holder);
            var esm = holder.AddComponent<ExpeditionSaveManager.Plugin>();
            Chainloader.PluginInfos[esm.Info.Metadata.GUID] = esm.Info;
            // The loader has started the other mod before this one: the link looks for it afresh.
            AccessTools.Field(typeof(FinalAscentSaveLink), "_installTried").SetValue(null, false);
            string save = Path.Combine(Path.GetTempPath(), "esm-" + Guid.NewGuid().ToString("N") + ".json");
            try
            {
                Host.RunFrames(2);
                PhotonNetwork.CurrentRoom.SetCustomProperties(new Hashtable { { "APOBF", "4|7" } });
                Guid first = RunManager.Instance.RunId;
                esm.CaptureSnapshot(save);

                Host.LoadScene("WilIsland");
                Host.RunFrames(2);
                Assert.NotEqual(first, RunManager.Instance.RunId);
                PhotonNetwork.CurrentRoom.SetCustomProperties(new Hashtable { { "APOBF", null } });
                esm.LoadSaveRoutineCore(save);
                esm.RestoreRunMetadata();
                Assert.True(Host.RunFramesUntil(() => "4|7".Equals(PhotonNetwork.CurrentRoom.CustomProperties["APOBF"]), 60), "the tallies did not come back");
            }
            finally
            {
                Chainloader.PluginInfos.Remove(esm.Info.Metadata.GUID);
                UnityEngine.Object.Destroy(holder);
                File.Delete(save);
                PhotonNetwork.CurrentRoom.SetCustomProperties(new Hashtable { { "APOBF", null } });
                Host.LoadScene("Title");
                Host.RunFrames(2);
            }
        }
    }
}

namespace ExpeditionSaveManager
{
    /// <summary>The test's host of the expedition save mod: its save writes the metadata head, its load marks itself
    /// loading until the run's metadata is restored.</summary>
    [BepInPlugin("com.scr.peakexpeditionsavemanager", "ExpeditionSaveManager", "1.0.0")]
    public class Plugin : BaseUnityPlugin
    {
        public bool isLoading;

        public class Metadata
        {
            public DateTime savedAtUtc;
        }

        public class Snapshot
        {
            public Metadata metadata;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public Snapshot CaptureSnapshot(string fullPath)
        {
            var snapshot = new Snapshot { metadata = new Metadata { savedAtUtc = DateTime.UtcNow } };
            File.WriteAllText(fullPath, "{\"metadata\":{\"savedAtUtc\":\"" + snapshot.metadata.savedAtUtc.ToString("o") + "\"}}");
            return snapshot;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void LoadSaveRoutineCore(string fullPath)
        {
            isLoading = true;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void RestoreRunMetadata()
        {
            isLoading = false;
        }
    }
}
