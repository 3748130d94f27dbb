/*
 * Replaces the mandrake scream with audio clips loaded from disk, and keeps every client on the
 * same clip and pitch. Load starts a coroutine that reads the files once. When a mandrake's scream
 * RPC runs, the master broadcasts a clip index and pitch, which each client's
 * FinalAscentMandrakeLine stores. The scream-effect postfix then uses that stored pick, falling
 * back to a local random pick, plays the clip and stretches the mandrake's scream wait and tick
 * rate to the clip's played length. A separate patch lowers the voice of passed-out characters
 * after the vanilla voice update.
 */
using System.Collections;
using System.Collections.Generic;
using System.IO;
using Photon.Pun;
using UnityEngine;
using UnityEngine.Networking;
using HarmonyLib;

namespace TrueFinalAscent
{
    // The mandrake scream becomes a random clip from Sounds/Mandrake beside
    // the plugin. The master picks line and pitch for every client, and the
    // clip's length sets the scream hold. With the option off or no clips
    // loaded, the vanilla scream plays with its vanilla timing.
    internal static class FinalAscentMandrakeVoice
    {
        const string Folder = "Sounds/Mandrake";
        /// <summary>
        /// Pitch is drawn from 1 ± 0.06, so it falls between 0.94 and 1.06.
        /// </summary>
        const float PitchSpread = .06f;
        /// <summary>
        /// These vanilla values are written back whenever the custom clip is not used, undoing a
        /// hold left by an earlier custom scream on the same mandrake.
        /// </summary>
        const float VanillaScream = 3f;
        const float VanillaTick = .25f;
        /// <summary>
        /// The hold is split into this many timeEvent intervals; a 2.7 s clip at pitch 1 gives a
        /// rate of 0.3.
        /// </summary>
        const int Ticks = 9;
        static readonly List<AudioClip> Clips = new List<AudioClip>();
        /// <summary>
        /// Refs into private vanilla fields; Hook fills them on its first call.
        /// </summary>
        static AccessTools.FieldRef<MandrakeScreamFX, Mandrake> Owner;
        static AccessTools.FieldRef<Mandrake, float> ScreamFor;
        /// <summary>
        /// _hooked makes Hook attempt resolution only once; _loading keeps Load from starting a
        /// second coroutine.
        /// </summary>
        static bool _hooked, _loading;

        /// <summary>
        /// The first call resolves both refs. On failure it logs once and nulls them, so every
        /// later call returns false without retrying.
        /// </summary>
        static bool Hook()
        {
            if (!_hooked)
            {
                _hooked = true;
                try
                {
                    Owner = AccessTools.FieldRefAccess<MandrakeScreamFX, Mandrake>("mandrake");
                    ScreamFor = AccessTools.FieldRefAccess<Mandrake, float>("screamWaitTime");
                }
                catch (System.Exception e)
                {
                    Owner = null;
                    ScreamFor = null;
                    Plugin.Log.LogWarning("[FinalAscent] Mandrake voice off - vanilla field missing (" + e.Message + "); the vanilla scream stays.");
                }
            }

            return Owner != null && ScreamFor != null;
        }

        internal static void Load(MonoBehaviour host)
        {
            // A null host leaves _loading false, so a later call with a real host can still start
            // loading.
            if (_loading || host == null) return;
            _loading = true;
            host.StartCoroutine(LoadAll());
        }

        static IEnumerator LoadAll()
        {
            // The folder is resolved next to the plugin assembly, falling back to the working
            // directory when the assembly directory is null.
            string folder = Path.Combine(Path.GetDirectoryName(typeof(FinalAscentMandrakeVoice).Assembly.Location) ?? ".", Folder);
            // Without the folder, Clips stays empty and every scream keeps the vanilla sound and
            // timing.
            if (!Directory.Exists(folder)) yield break;
            foreach (string file in Directory.GetFiles(folder))
            {
                string ext = Path.GetExtension(file).ToLowerInvariant();
                // File type comes from the extension, case-insensitively; anything but ogg, mp3 or
                // wav is skipped.
                AudioType type = ext == ".ogg" ? AudioType.OGGVORBIS : ext == ".mp3" ? AudioType.MPEG : ext == ".wav" ? AudioType.WAV : AudioType.UNKNOWN;
                if (type == AudioType.UNKNOWN) continue;
                // The local path is turned into a file URI so UnityWebRequest can read it.
                using (UnityWebRequest ask = UnityWebRequestMultimedia.GetAudioClip(new System.Uri(file).AbsoluteUri, type))
                {
                    // Files load one after another across frames, so Clips grows while loading and
                    // an early scream may see only part of the list.
                    yield return ask.SendWebRequest();
                    // A failed file is skipped and the loop moves on to the rest.
                    if (ask.result != UnityWebRequest.Result.Success) continue;
                    AudioClip clip = DownloadHandlerAudioClip.GetContent(ask);
                    if (clip != null) { clip.name = Path.GetFileNameWithoutExtension(file); Clips.Add(clip); }
                }
            }
        }

        // Master only: picks the line and pitch and sends them to everyone.
        internal static void Choose(Mandrake owner)
        {
            // When nothing is sent, clients fall back to their own random pick in Scream.
            if (owner == null || owner.view == null || !PhotonNetwork.IsMasterClient || Clips.Count == 0) return;
            // RpcTarget.All includes the master. The int Range excludes its upper bound, so the
            // index lies in 0..Count-1.
            owner.view.RPC("RPC_FinalAscentMandrakeLine", RpcTarget.All, Random.Range(0, Clips.Count), 1f + Random.Range(-PitchSpread, PitchSpread));
        }

        internal static void Scream(MandrakeScreamFX fx)
        {
            // If the vanilla fields could not be resolved, the vanilla effect is left as it is.
            if (!Hook()) return;
            AudioSource source = fx != null ? fx.source : null;
            Mandrake owner = fx != null ? Owner(fx) : null;
            // The option is off or no clips are loaded, so the scream timing is reset to vanilla.
            if (Clips.Count == 0 || source == null || Plugin.MandrakeEasterEgg == null || !Plugin.MandrakeEasterEgg.Value)
            {
                if (owner != null) { ScreamFor(owner) = VanillaScream; if (owner.timeEvent != null) owner.timeEvent.rate = VanillaTick; }
                return;
            }

            FinalAscentMandrakeLine line = owner != null && owner.view != null ? owner.view.GetComponent<FinalAscentMandrakeLine>() : null;
            // The pick is used only if it indexes this client's list; if the master sent 4 but
            // this client loaded 3 clips, a local random index is used.
            int index = line != null && line.Line >= 0 && line.Line < Clips.Count ? line.Line : Random.Range(0, Clips.Count);
            // The sent pitch is kept whenever a pick is pending, even if its index was replaced.
            float pitch = line != null && line.Line >= 0 ? line.Pitch : 1f + Random.Range(-PitchSpread, PitchSpread);
            // Clearing the pick makes a later scream without a fresh RPC draw its own line.
            if (line != null) line.Line = -1;
            // Stopping before the clip is swapped makes playback restart at the new clip's
            // beginning.
            source.Stop();
            source.clip = Clips[index];
            source.pitch = pitch;
            source.Play();
            if (owner != null)
            {
                // The hold is the real playing time: a 3 s clip at pitch 1.05 lasts about 2.857 s,
                // giving a tick rate of about 0.317.
                float hold = source.clip.length / source.pitch;
                ScreamFor(owner) = hold;
                if (owner.timeEvent != null) owner.timeEvent.rate = hold / Ticks;
            }
        }
    }

    // Holds the master's pick until the next scream on this view; without a
    // pick the scream draws its own line.
    public class FinalAscentMandrakeLine : MonoBehaviour
    {
        /// <summary>
        /// -1 marks that no pick is pending.
        /// </summary>
        internal int Line = -1;
        internal float Pitch = 1f;

        /// <summary>
        /// Choose invokes this by name over the mandrake's PhotonView.
        /// </summary>
        [PunRPC]
        public void RPC_FinalAscentMandrakeLine(int line, float pitch)
        {
            Line = line;
            Pitch = pitch;
        }
    }

    [HarmonyPatch(typeof(Mandrake), "Awake")]
    internal static class FinalAscentMandrakeLineAttach
    {
        static void Postfix(Mandrake __instance)
        {
            // The check prevents a second component on the same view object.
            if (__instance.view != null && __instance.view.GetComponent<FinalAscentMandrakeLine>() == null)
                __instance.view.gameObject.AddComponent<FinalAscentMandrakeLine>();
        }
    }

    [HarmonyPatch(typeof(Mandrake), "RPC_Scream")]
    internal static class FinalAscentMandrakeChoosePatch
    {
        /// <summary>
        /// This runs on every client that executes RPC_Scream, but Choose only acts on the master.
        /// </summary>
        static void Postfix(Mandrake __instance) => FinalAscentMandrakeVoice.Choose(__instance);
    }

    [HarmonyPatch(typeof(MandrakeScreamFX), "StartScreamFX")]
    internal static class FinalAscentMandrakeScreamPatch
    {
        static void Postfix(MandrakeScreamFX __instance) => FinalAscentMandrakeVoice.Scream(__instance);
    }

    // After the vanilla voice update, caps the voice of a passed-out living
    // character: silent when fully passed out, otherwise scaled down by how
    // far the pass-out has gone.
    [HarmonyPatch(typeof(CharacterVoiceHandler), "Update")]
    internal static class FinalAscentPassOutHush
    {
        /// <summary>
        /// Private vanilla fields, resolved in Prepare.
        /// </summary>
        static AccessTools.FieldRef<CharacterVoiceHandler, Character> Who;
        static AccessTools.FieldRef<CharacterVoiceHandler, AudioSource> Source;
        static AccessTools.FieldRef<CharacterVoiceHandler, float> Level;

        /// <summary>
        /// Harmony skips the patch when Prepare returns false, so Postfix never runs with
        /// unresolved refs.
        /// </summary>
        static bool Prepare()
        {
            try
            {
                Who = AccessTools.FieldRefAccess<CharacterVoiceHandler, Character>("m_character");
                Source = AccessTools.FieldRefAccess<CharacterVoiceHandler, AudioSource>("m_source");
                Level = AccessTools.FieldRefAccess<CharacterVoiceHandler, float>("audioLevel");
                return true;
            }
            catch (System.Exception e)
            {
                Plugin.Log.LogWarning("[FinalAscent] Pass-out hush dropped - vanilla field missing: " + e.Message);
                return false;
            }
        }

        static void Postfix(CharacterVoiceHandler __instance)
        {
            Character c = Who(__instance);
            AudioSource src = Source(__instance);
            if (c == null || c.data == null || src == null || c.data.dead || !c.data.passedOut) return;
            // With audioLevel 0.8 and passOutValue 0.25 the cap is 0.6. The clamp keeps the factor
            // between 0 and 1.
            float dip = c.data.fullyPassedOut ? 0f : (Level(__instance) * Mathf.Clamp01(1f - c.data.passOutValue));
            // The cap only lowers the volume and never raises a quieter source.
            if (src.volume > dip) src.volume = dip;
        }
    }
}
