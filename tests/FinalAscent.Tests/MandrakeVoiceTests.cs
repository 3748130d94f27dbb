using System;
using System.IO;
using System.Runtime.CompilerServices;
using HarmonyLib;
using Photon.Pun;
using Photon.Pun.StandIn;
using TrueFinalAscent;
using UnityEngine;
using UnityEngine.StandIn;
using Xunit;

namespace FinalAscent.Tests
{
    [Collection("plugin")]
    public class MandrakeVoiceTests
    {
        private const int Rate = 8000;

        public MandrakeVoiceTests(PluginFixture start)
        {
        }

        // A player's clip in Sounds/Mandrake beside the plug-in, there before the plug-in loads it in its Awake:
        // two seconds of silence, 16-bit mono.
        [ModuleInitializer]
        internal static void InstallClip()
        {
            string folder = Path.Combine(Path.GetDirectoryName(typeof(Plugin).Assembly.Location), "Sounds", "Mandrake");
            Directory.CreateDirectory(folder);
            using var wav = new BinaryWriter(File.Create(Path.Combine(folder, "gut-genug.wav")));
            int data = Rate * 2 * 2;
            wav.Write("RIFF"u8.ToArray()); wav.Write(36 + data); wav.Write("WAVE"u8.ToArray());
            wav.Write("fmt "u8.ToArray()); wav.Write(16); wav.Write((short)1); wav.Write((short)1);
            wav.Write(Rate); wav.Write(Rate * 2); wav.Write((short)2); wav.Write((short)16);
            wav.Write("data"u8.ToArray()); wav.Write(data); wav.Write(new byte[data]);
        }

        // The master's scream (Mandrake.RPC_Scream) picks line and pitch for everyone; the scream FX then plays
        // that clip at that pitch and holds the scream for the clip's length over the pitch, in nine ticks.
        // With the easter egg off the vanilla hold of 3 s at 0.25 s ticks comes back.
        [Fact]
        public void ScreamPlaysTheMastersPickAndHoldsForTheClipsLength()
        {
            PhotonHost.StartOffline("airport");
            Host.LoadScene("Airport");
            GameObject root = PhotonNetwork.InstantiateItemRoom("Mandrake", Vector3.zero, Quaternion.identity);
            Mandrake mandrake = root.GetComponent<Mandrake>();
            MandrakeScreamFX fx = root.GetComponent<MandrakeScreamFX>();
            var hold = AccessTools.Field(typeof(Mandrake), "screamWaitTime");
            try
            {
                Host.RunFrames(2);
                AccessTools.Method(typeof(Mandrake), "RPC_Scream").Invoke(mandrake, null);
                Host.RunFrames(1);
                FinalAscentMandrakeLine line = root.GetComponent<FinalAscentMandrakeLine>();
                Assert.Equal(0, line.Line);
                Assert.InRange(line.Pitch, 0.94f, 1.06f);
                float pitch = line.Pitch;

                fx.StartScreamFX();
                Assert.Equal("gut-genug", fx.source.clip.name);
                Assert.Equal(pitch, fx.source.pitch);
                Assert.Equal(2f / pitch, (float)hold.GetValue(mandrake), 4);
                Assert.Equal(2f / pitch / 9f, mandrake.timeEvent.rate, 4);
                Assert.Equal(-1, line.Line);

                Plugin.MandrakeEasterEgg.Value = false;
                fx.StartScreamFX();
                Assert.Equal(3f, (float)hold.GetValue(mandrake));
                Assert.Equal(0.25f, mandrake.timeEvent.rate);
            }
            finally
            {
                Plugin.MandrakeEasterEgg.Value = true;
                UnityEngine.Object.Destroy(root);
            }
        }
    }
}
